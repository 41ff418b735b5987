/*
 * Tracks local AWS CLI profiles and checks, for each chosen profile, whether its caller can
 * perform the actions listed in an IAM action catalog. The catalog is read once when the class is
 * first used and turned into the action list passed to policy simulation.
 * DiscoverLocalProfilesAsync fills the local profile list from the CLI. RefreshProfiles resets the
 * per-profile results and runs an identity lookup and policy simulation for each distinct profile
 * concurrently, keeping ProfilesReady false until all of them finish. Results land in static
 * dictionaries keyed by profile name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;



namespace LORVIBEXEditor.AwsTypes
{
    // IAM and cross account role information when they are available
    public static class LorvibexServerProfiles
    {
        /// <summary>
        /// Shape of the catalog JSON read by JsonUtility, so the field names must match the JSON
        /// keys.
        /// </summary>
        [Serializable]
        private class IamActionCatalog
        {
            public string[] economizedActions;
            public string[] extendedActions;
        }

        private static bool _profilesReady = false;
        private static readonly List<string>                        _localProfiles = new();
        private static string[] _verifiedProfiles = Array.Empty<string>();
        private static readonly Dictionary<string, string>          _profileAccountIds = new();
        /// <summary>
        /// A checked profile with no entry here passed every simulated action. An entry lists the
        /// failed actions, or a placeholder reason when no check could run.
        /// </summary>
        private static readonly Dictionary<string, List<string>>    _profileMissingPermissions = new();
        private static string[] _economizedActions = Array.Empty<string>();
        private static string[] _extendedActions = Array.Empty<string>();
        private static string[] _requiredActions = Array.Empty<string>();
        public static bool ProfilesReady
        {
            get { return _profilesReady; }
            private set { _profilesReady = value; }
        }

        public static IReadOnlyList<string> LocalProfiles => _localProfiles;
        public static IReadOnlyList<string> VerifiedProfiles => _verifiedProfiles;
        public static IReadOnlyDictionary<string, string> ProfileAccountIds => _profileAccountIds;
        public static IReadOnlyDictionary<string, List<string>> ProfileMissingPermissions => _profileMissingPermissions;


        // Statics init
        static LorvibexServerProfiles()
        {
            LoadActionCatalog();
        }

        private static void LoadActionCatalog()
        {
            // Failures are logged instead of thrown, so a bad or missing catalog does not stop the
            // type from initializing, and _requiredActions then stays empty.
            try
            {
                var json = IamActionsFileResolver.ReadJson();
                var actionCatalog = JsonUtility.FromJson<IamActionCatalog>(json);
                _economizedActions = actionCatalog.economizedActions ?? Array.Empty<string>();
                _extendedActions = actionCatalog.extendedActions ?? Array.Empty<string>();
                // Economized actions get a trailing wildcard and extended actions are kept as
                // written, with duplicates removed, e.g. economized ["s3:Get"] and extended
                // ["s3:GetObject"] give ["s3:Get*", "s3:GetObject"].
                _requiredActions = _economizedActions
                    .Select(action => action + "*")
                    .Concat(_extendedActions)
                    .Distinct()
                    .ToArray();
                if (_requiredActions.Length == 0)
                {
                    Debug.LogWarning("IAM action catalog loaded no actions. Cross-account role permission checks will be limited.");
                }
            }
            catch (Exception exception)
            {
                Debug.LogError($"Failed to load IAM action catalog. Cross-account role permission checks will be limited: {exception}");
            }
        }

        //	Async task refresh
        async public static Task DiscoverLocalProfilesAsync()
        {
            // Cleared before the CLI runs, so the list is empty while the command is pending and
            // stays empty if it fails.
            _localProfiles.Clear();

            AwsCliCommand command = new AwsCliCommand( "configure list-profiles", null, null );
            await command.RunWait();
            if( ! command.Success )
            {
                Debug.LogError( "Failed to list local server profiles: " + command.Error );
            }
            else
            {
                // The output has one profile name per line, and blank lines are dropped.
                _localProfiles.AddRange( command.Output.Split( new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries ) );
            }
        }

        /// <summary>
        /// Refreshes all selected profiles in parallel and updates the readiness flag once every check has completed.
        /// </summary>
        /// <param name="selectedProfiles">The complete set of profile names that should be refreshed.</param>
        /// <returns>A task that completes after all refresh attempts finish.</returns>
        async public static Task RefreshProfiles(IEnumerable<string> selectedProfiles)
        {
            if (selectedProfiles == null)
            {
                throw new ArgumentNullException(nameof(selectedProfiles));
            }

            ProfilesReady = false;
            // Duplicates are collapsed so each profile is checked only once.
            _verifiedProfiles = selectedProfiles.Distinct().ToArray();
            // Old results are cleared before any check runs, so a profile dropped from the
            // selection leaves no stale entry.
            _profileAccountIds.Clear();
            _profileMissingPermissions.Clear();

            await Task.WhenAll(_verifiedProfiles.Select(RefreshOneProfile).ToArray());
            ProfilesReady = true;
        }

        /// <summary>
        /// Resolves the identity and role access information for one profile.
        /// </summary>
        /// <param name="profile">The AWS profile to inspect.</param>
        /// <returns>A task that completes after one profile has been refreshed.</returns>
        async private static Task RefreshOneProfile(string profile)
        {
            // If the identity call fails, a placeholder reason is recorded instead of an action
            // list, so the profile still shows as lacking access.
            var identityCommand = new AwsCliCommand( "sts get-caller-identity", profile, null);
            await identityCommand.RunWait();
            if (!identityCommand.Success)
            {
                Debug.LogWarning($"Unable to evaluate profile {profile}: {identityCommand.Error}");
                _profileMissingPermissions[profile] = new List<string> { "Required account access" };
                return;
            }

            var identity = JsonUtility.FromJson<AWSProfileInfo>( identityCommand.Output);
            if( ! string.IsNullOrEmpty(identity?.Account) )
            {
                _profileAccountIds[profile] = identity.Account;
            }
            // Turns an STS principal ARN into the IAM form the simulation takes, e.g.
            // arn:aws:sts::111122223333:assumed-role/R/S becomes
            // arn:aws:iam::111122223333:assumed-role/R/S.
            var principalArn = identity?.Arn?.Replace(":sts::", ":iam::");
            if (string.IsNullOrEmpty(principalArn))
            {
                _profileMissingPermissions[profile] = new List<string> { "Required account access" };
                return;
            }

            // All required actions go to --action-names as one space-separated list.
            var actions = string.Join(" ", _requiredActions);
            var simulation = new AwsCliCommand(
                "iam simulate-principal-policy --policy-source-arn " + principalArn + " --action-names " + actions,
                profile,
                null);
            await simulation.RunWait();

            if (simulation.Success)
            {
                // Any decision other than "allowed", compared ignoring case, counts as missing,
                // and each action name is listed once.
                var missing = JsonUtility
                .FromJson<IamPolicySimulationResult>(simulation.Output)
                .EvaluationResults.Where( er => ! string.Equals(er.EvalDecision, "allowed", StringComparison.OrdinalIgnoreCase))
                .Select(result => result.EvalActionName)
                .Distinct()
                .ToList();
                // A fully allowed result adds no entry, leaving the profile absent from the
                // missing-permissions map.
                if (missing.Count > 0)
                {
                    _profileMissingPermissions[profile] = missing;
                }
                return;
            }

            // Access-denied errors mean the profile cannot run the simulation itself; they record
            // the same reason as other failures but log a different message.
            if( simulation.Error.IndexOf( "AuthorizationFailed", StringComparison.OrdinalIgnoreCase ) >= 0 ||
                simulation.Error.IndexOf( "an error occurred (AccessDenied)", StringComparison.OrdinalIgnoreCase ) >= 0 )

            {
                _profileMissingPermissions[profile] = new List<string> { "Unable to run IAM policy simulation" };
                Debug.LogWarning( $"Error occurred while validating role accesses for profile {profile}. It is likely the user does not have access to runt the 'simulate principal policy.");
                return;
            }

            // Other failures are logged, and the profile is marked as not checked.
            _profileMissingPermissions[profile] = new List<string> { "Unable to run IAM policy simulation" };
            Debug.LogWarning( $"Error occurred while validating role accesses for profile {profile}: {simulation.Error}");

        }

        /// <summary>
        /// Matches the JSON returned by simulate-principal-policy; only the action name and
        /// decision of each evaluation are read.
        /// </summary>
        [Serializable]
        private class IamPolicySimulationResult
        {
            public List<IamEvaluationResult> EvaluationResults;

            [Serializable]
            public class IamEvaluationResult
            {
                public string EvalActionName;
                public string EvalDecision;
            }
        }
    }
}
