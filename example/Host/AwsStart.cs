/*
 * Runs one of the editor's AWS jobs, chosen by the first argument, inside the headless Unity host.
 * The project is opened and the editor's load-time code is run first, so the editor's static
 * managers and user settings exist before any job touches them. Asynchronous work is waited on by
 * pumping the host until a task completes or a ready flag turns true. Results are then printed
 * from the managers' static state. An unknown job returns 2; every other job returns 0 or 1,
 * depending on the host's logged error count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LORVIBEXEditor;
using LORVIBEXEditor.AwsTypes;
using LORVIBEXEditor.Settings;

namespace LORVIBEXHost
{
    /// <summary>
    /// The `aws` start: the AWS jobs of the editor, run with the aws CLI on PATH against the endpoint and credentials
    /// of the environment (AWS_ENDPOINT_URL etc.; moto_server on this machine), printing their results.
    /// </summary>
    public static class AwsStart
    {
        /// <summary>
        /// `aws profiles PROFILE...` | `aws domains REGION` | `aws stacks REGION...` | `aws refresh|deactivate|remove NAME REGION`
        /// | `aws deploy NAME REGION [force]` | `aws export NAME REGION DIR` | `aws rest URI [PATH]`. Exit code 1 if an error
        /// was logged.
        /// </summary>
        [Start("aws")]
        public static int Aws(string[] args)
        {
            // The project must be open before the load-time code runs, and that code must run
            // before the settings read on the next line are used.
            UnityHost.OpenProject();
            UnityHost.RunInitializeOnLoad();
            var user = LORVIBEXSettings.userSettings;
            string job = args.Length > 0 ? args[0] : "";
            // Stack() reads args[1] and args[2], so the jobs that call it need both NAME and
            // REGION; for example, "aws refresh game eu-west-1" gives StackIdentifier("game",
            // "eu-west-1").
            StackIdentifier Stack() => new StackIdentifier(args[1], args[2]);
            // Wait pumps the host until done returns true or 600000 ms (ten minutes) pass. Run
            // uses it on a task's IsCompleted, so a faulted or cancelled task ends the wait too.
            void Wait(Func<bool> done) => UnityHost.PumpUntil(done, 600000);
            void Run(Task task) => Wait(() => task.IsCompleted);
            void PrintStacks()
            {
                foreach (var stack in LorvibexServerStacksManager.Stacks)
                    Console.WriteLine(stack.name + " " + stack.region + " " + LorvibexServerStacksManager.GetStackState(stack) +
                                      (LorvibexServerStacksManager.IsUnsupported(stack) ? " (unsupported)" : ""));
                // The manager's status text is printed only when it is non-empty.
                if (!string.IsNullOrEmpty(LorvibexServerStacksManager.status))
                    Console.WriteLine(LorvibexServerStacksManager.status);
            }

            switch (job)
            {
                case "profiles":
                    // Local profiles are discovered first. The profiles named after the job word
                    // (args from index 1) are then refreshed, and only the profiles listed as
                    // verified are reported.
                    Run(LorvibexServerProfiles.DiscoverLocalProfilesAsync());
                    Console.WriteLine("local profiles: " + string.Join(" ", LorvibexServerProfiles.LocalProfiles));
                    Run(LorvibexServerProfiles.RefreshProfiles(args.Skip(1)));
                    foreach (var profile in LorvibexServerProfiles.VerifiedProfiles)
                    {
                        // TryGetValue leaves null for a profile with no entry, which the next line
                        // prints as "-" or "nothing".
                        LorvibexServerProfiles.ProfileAccountIds.TryGetValue(profile, out var account);
                        LorvibexServerProfiles.ProfileMissingPermissions.TryGetValue(profile, out var missing);
                        Console.WriteLine(profile + ": account " + (account ?? "-") + ", missing " + (missing == null ? "nothing" : string.Join(", ", missing)));
                    }
                    break;
                case "domains":
                    LorvibexServerDomains.RefreshDomains();
                    Wait(() => LorvibexServerDomains.DomainsReady);
                    // The domain list is copied with ToList before the loop. Each zone's
                    // certificates are refreshed for the region in args[1] and waited on, and then
                    // Certs is printed for that zone.
                    foreach (var zone in LorvibexServerDomains.Domains.ToList())
                    {
                        LorvibexServerDomains.RefreshCert(zone.Name, args[1]);
                        Wait(() => LorvibexServerDomains.CertsReady);
                        Console.WriteLine(zone.Name + " " + zone.Id + ": " + string.Join(" ", LorvibexServerDomains.Certs.Select(c => c.DomainName + " " + c.CertificateArn)));
                    }
                    break;
                case "stacks":
                    // The user's region list is replaced by the remaining arguments, so the
                    // refresh covers exactly those regions; it is complete once no region is left
                    // refreshing.
                    user.aws.regions = args.Skip(1).ToList();
                    LorvibexServerStacksManager.RefreshStacksInAllRegions();
                    Wait(() => LorvibexServerStacksManager.RefreshingRegions.Count == 0);
                    PrintStacks();
                    break;
                case "refresh":
                    Run(LorvibexServerStacksManager.RefreshStack(Stack()));
                    PrintStacks();
                    break;
                case "deactivate":
                    LorvibexServerStacksManager.Deactivate(Stack());
                    // One host frame is stepped before the wait. Its condition would already be
                    // true if the stack had not yet entered RefreshingStacks.
                    UnityHost.Frame();
                    Wait(() => !LorvibexServerStacksManager.RefreshingStacks.Contains(Stack()));
                    PrintStacks();
                    break;
                case "remove":
                    LorvibexServerStacksManager.RemoveStack(Stack());
                    PrintStacks();
                    break;
                case "deploy":
                    // The deploy is forced only when a fourth argument is exactly "force".
                    Run(LorvibexServerDeployStack.Deploy(new LorvibexServerStackSettings { identifier = Stack() }, args.Length > 3 && args[3] == "force"));
                    Console.WriteLine(LorvibexServerDeployStack.GetLog(int.MaxValue));
                    PrintStacks();
                    break;
                case "export":
                    Run(LorvibexServerDeployStack.ExportServer(new LorvibexServerStackSettings { identifier = Stack() }, args[3]));
                    Console.WriteLine("exported to " + args[3]);
                    break;
                case "rest":
                    // The job points the user's backend at the custom URL in args[1]; args[2], if
                    // given, is passed as the path, otherwise null.
                    user.deployEnv.backendType = LORVIBEX.DeployEnvSettings.BACKEND_TYPE.CUSTOM_URL;
                    user.deployEnv.CustomURI = args[1];
                    var reply = RestAccess.SendToCurrentBackend(new RESTRequest { Headers = new Dictionary<string, List<string>>() }, args.Length > 2 ? args[2] : null);
                    Run(reply);
                    // A faulted task holds an AggregateException, so its inner exception is
                    // logged.
                    if (reply.IsFaulted)
                        UnityEngine.Debug.LogException(reply.Exception.InnerException);
                    else
                        Console.WriteLine((int)reply.Result.httpStatusCode + " " + reply.Result.ContentType + "\n" + reply.Result.Body);
                    break;
                default:
                    Console.Error.WriteLine("usage: aws profiles|domains|stacks|refresh|deactivate|remove|deploy|export|rest ...");
                    return 2;
            }
            return UnityHost.ErrorCount == 0 ? 0 : 1;
        }
    }
}
