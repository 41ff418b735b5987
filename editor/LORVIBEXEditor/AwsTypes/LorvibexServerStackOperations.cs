using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using lorvibex;
using Newtonsoft.Json;
using UnityEngine;
using UnityEditor;
using LORVIBEXEditor.Settings;

namespace LORVIBEXEditor.AwsTypes
{
    public static class LorvibexServerStackOperations
    {
        /// <summary>
        /// Run the given command and wait for it to finish
        /// </summary>
        /// <param name="command"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        private static async Task<bool> RunAwsCliCommand(AwsCliCommand command, Action<string> onOutputLine = null)
        {
            // The command text is echoed first so the caller's log shows which command produced
            // the lines that follow. Error lines go to the same delegate as normal output.
            if (onOutputLine != null)
            {
                onOutputLine(command.ToString());
                command.onOutputLine += onOutputLine;
                command.onErrorLine += onOutputLine;
            }

            // Success is read only after RunWait finishes. Callers that parse Output depend on
            // this to see the complete text.
            await command.RunWait();
            return command.Success;
        }

        /// <summary>
        /// Copy the contents of the given folder to the given s3 bucket
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="bucket"></param>
        /// <param name="region"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        // aws s3 cp <folder>\ s3://<bucket> --recursive --profile <profile> --region <region>
        public static async Task<bool> CopyFolderToBucket(string folder, string bucket, string region, Action<string> onOutputLine = null)
        {
            var cliCommand = $"s3 cp \"{folder}\" s3://{bucket}/ --recursive";
            return await RunAwsCliCommand(new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region), onOutputLine);
        }
        /// <summary>
        /// Clear all of the objects in the given s3 bucket
        /// </summary>
        /// <param name="bucket"></param>
        /// <param name="region"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        // aws s3 rm s3://<bucket> --recursive --profile <profile> --region <region>
        public static async Task<bool> ClearBucket(string bucket, string region, Action<string> onOutputLine = null)
        {
            var cliCommand = $"s3 rm s3://{bucket} --recursive";
            return await RunAwsCliCommand(new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region), onOutputLine);
        }

        public static async Task<bool> ClearManagementBucket(StackIdentifier stackId,Action<string> onOutputLine = null)
        {
            // An unknown stack id returns false before anything runs. That looks the same as a
            // failed clear, so callers cannot tell the two apart.
            if (!LORVIBEXSettings.userSettings.serverSettings.stackSettings.ContainsKey(stackId))
            {
                return false;
            }

            return await ClearBucket(LORVIBEXSettings.userSettings.serverSettings.stackSettings[stackId].ManagementS3Bucket, stackId.region, onOutputLine);
        }
        /// <summary>
        /// Destroy an AWS Stack
        /// </summary>
        /// <param name="stack"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        private static async Task<bool> DestroyStack(StackIdentifier stack, Action<string> onOutputLine = null)
        {
            var cliCommand = $"cloudformation delete-stack --stack-name {stack.name}";
            return await RunAwsCliCommand(new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, stack.region), onOutputLine);
        }

        /// <summary>
        /// Teardown the given stack, error out if the stack has any exports being used by other stacks (caller should handle this error for feedback to the user)
        /// </summary>
        /// <param name="stack"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        public static async Task<bool> TeardownStack(LorvibexServerStackSettings stack, Action<string> onOutputLine = null)
        {
            // The service is scaled to zero first so ECS does not start replacement tasks while
            // the stack is being destroyed. A failure here is only logged because the destroy may
            // still succeed.
            var setDesiredCountToZero = await SetDesiredCount(stack.ClusterId, stack.ServiceId, 0, stack.identifier.region);
            if (setDesiredCountToZero)
            {
                Debug.Log($"Successfully scaled service to zero desired tasks, teardown will continue: {stack.identifier.name}");
            }
            else
            {
                Debug.LogWarning($"Encountered a failure scaling the service to zero, teardown will continue: {stack.identifier.name}");
            }


            // The buckets are emptied before the destroy because deleting a stack that owns
            // non-empty S3 buckets fails. A failed clear is logged and the teardown goes on
            // anyway.
            if (!string.IsNullOrEmpty(stack.StorageS3Bucket))
            {
                var storageBucketCleared = await ClearBucket(stack.StorageS3Bucket, stack.identifier.region, onOutputLine);
                if (storageBucketCleared)
                {
                    Debug.Log($"Successfully cleared s3 bucket {stack.StorageS3Bucket}");
                }
                else
                {
                    Debug.LogError($"Error clearing s3 bucket, teardown may fail: {stack.StorageS3Bucket}");
                }
            }

            if (!string.IsNullOrEmpty(stack.ManagementS3Bucket))
            {
                var managementBucketCleared = await ClearBucket(stack.ManagementS3Bucket, stack.identifier.region, onOutputLine);
                if (managementBucketCleared)
                {
                    Debug.Log($"Successfully cleared s3 bucket {stack.ManagementS3Bucket}");
                }
                else
                {
                    Debug.LogError($"Error clearing s3 bucket, teardown may fail: {stack.ManagementS3Bucket}");
                }
            }
            
            // Only the destroy result decides the return value. A failed scale-down or bucket
            // clear still returns true if the destroy works.
            var res = await DestroyStack(stack.identifier, onOutputLine);
            if (res)
            {
                Debug.Log($"Successfully offset the server stack {stack.identifier}");
            }
            else
            {
                Debug.LogError($"Failed to offset the server stack {stack.identifier}");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Call AWS to set the desired count for the given service in the named ECS cluster
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="service"></param>
        /// <param name="count"></param>
        /// <param name="region"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        public static async Task<bool> SetDesiredCount(string cluster, string service, int count, string region, Action<string> onOutputLine = null)
        {
            var cliCommand = $"ecs update-service --cluster {cluster} --service {service} --desired-count {count}";
            return await RunAwsCliCommand(new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region), onOutputLine);
            
        }
        /// <summary>
        /// Call AWS to stop the given task in the named ECS cluster
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="task"></param>
        /// <param name="reason"></param>
        /// <param name="region"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        public static async Task<bool> StopTask(string cluster, string task, string reason, string region, Action<string> onOutputLine = null)
        {
            var cliCommand = $"ecs stop-task --cluster {cluster} --task {task} --reason {reason}";
            return await RunAwsCliCommand(new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region), onOutputLine);      
        }
        /// <summary>
        /// Call AWS to list all of the tasks in the named ECS cluster
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="region"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        public static async Task<List<string>> ListTasks(string cluster, string region, Action<string> onOutputLine = null)
        {
            var cliCommand = $"ecs list-tasks --cluster {cluster}";
            var awsOp = new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region);
            var success = await RunAwsCliCommand(awsOp, onOutputLine);
            if (!success)
            {
                // Null means the command failed or its output could not be parsed. An empty list
                // means the cluster has no tasks. Callers rely on this difference.
                return null;
            }

            try
            {
                var output = JsonConvert.DeserializeObject<ListTasksOutput>(awsOp.Output);
                return output.taskArns;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
        }
        /// <summary>
        /// Tell ECS to Stop all of the tasks in the given cluster
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="service"></param>
        /// <param name="reason"></param>
        /// <param name="region"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        public static async Task<bool> StopAllTasks(string cluster, string service, string reason, string region, Action<string> onOutputLine = null)
        {
            // Scaling to zero first stops the service from replacing each task as soon as it is
            // stopped. If it fails, stopping goes ahead anyway.
            if (!await SetDesiredCount(cluster, service, 0, region, onOutputLine))
            {
                Debug.LogWarning($"Failed to set desired count to 0, proceeding to stop tasks for {cluster} {service}");
            }
            // No output delegate is passed here, so the list-tasks output is never forwarded to
            // onOutputLine.
            var tasks = await ListTasks(cluster, region);
            if (tasks != null)
            {
                foreach (var t in tasks)
                {
                    // Tasks are stopped one at a time, and a failure on one does not stop the
                    // rest.
                    if (!await StopTask(cluster, t, reason, region, onOutputLine))
                    {
                        Debug.LogWarning($"Error attempting to stop task, will proceed with stopping other tasks: {t}");
                    }
                }
            }
            else
            {
                Debug.LogWarning($"No tasks found, request to stop all tasks will not proceed for cluster {cluster}");
            }
            // Always returns true, even when listing or stopping fails. The warnings in the log
            // are the only sign of a problem.
            return true;
        }
        /// <summary>
        /// Call ECS and to retrieve the state of the tasks in the given cluster
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="region"></param>
        /// <param name="timeout"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        public static async Task WaitForTasksToStop(string cluster, string region, System.TimeSpan timeout, Action<string> onOutputLine = null)
        {
            var startTime = DateTime.Now;
            // The deadline is wall-clock time from entry. When it runs out the method returns
            // without any signal, so the caller cannot tell a timeout from all tasks having
            // stopped.
            while (DateTime.Now - startTime < timeout) 
            {
                var tasks = await ListTasks(cluster, region, onOutputLine);
                // no tasks -> return
                if (tasks == null || tasks.Count==0)
                {
                    return;
                }
                // All task ARNs go into one describe-tasks call, joined by spaces, so the command
                // line grows with the number of tasks in the cluster.
                var cliCommand = $"ecs describe-tasks --cluster {cluster} --tasks {string.Join(" ",tasks)}";
                var awsOp = new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region);   
                var success = await RunAwsCliCommand(awsOp, onOutputLine);
                // A failed describe is retried after the 5 second delay instead of ending the
                // wait, so brief CLI or network errors only cost one poll.
                if (!success)
                {
                    await Task.Delay(5000);
                    continue;
                }

                DescribeTasksOutput taskOutput;
                try
                {
                    taskOutput = JsonConvert.DeserializeObject<DescribeTasksOutput>(awsOp.Output);
                } catch (Exception ex)
                {
                    Debug.LogException(ex);
                    // Unlike a failed command, output that cannot be parsed ends the wait at once
                    // with no retry.
                    return;
                }
                var allStopped = true;
                // DEACTIVATING, STOPPING and DEPROVISIONING count as stopped, so this can return
                // while tasks are still shutting down. It does not wait for STOPPED itself.
                foreach (var t in taskOutput.tasks)
                {
                    switch (t.lastStatus)
                    {
                        case TaskLifeCycle.DEACTIVATING:
                        case TaskLifeCycle.STOPPING:
                        case TaskLifeCycle.DEPROVISIONING:
                        case TaskLifeCycle.STOPPED:
                            break;
                        default:
                            allStopped = false;
                            break;
                    }
                }
                if (!allStopped)
                {
                    await Task.Delay(5000);
                    continue;
                }
                return;
            }
        }
        /// <summary>
        /// Call ECS and loop until we find a task in the RUNNING state and the process is in the RUNNING state
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="region"></param>
        /// <param name="timeout"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        public static async Task<DescribeTasksOutput.Task> WaitForRunningTask(string cluster, string region, System.TimeSpan timeout, Action<string> onOutputLine = null)
        {
            var startTime = DateTime.Now;

            while (DateTime.Now - startTime < timeout) 
            {
                var tasks = await ListTasks(cluster, region, onOutputLine);
                // While the service starts up the list is empty, so an empty or failed list is
                // retried after 5 seconds rather than treated as the end.
                if (tasks == null || tasks.Count==0)
                {
                    await Task.Delay(5000);
                    continue;
                }

                var cliCommand = $"ecs describe-tasks --cluster {cluster} --tasks {string.Join(" ",tasks)}";
                var awsOp = new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region);
                var success = await RunAwsCliCommand(awsOp, onOutputLine);
                if (!success)
                {
                    await Task.Delay(5000);
                    continue;
                }

                DescribeTasksOutput taskOutput;
                try
                {
                    taskOutput = JsonConvert.DeserializeObject<DescribeTasksOutput>(awsOp.Output);
                } catch (Exception ex)
                {
                    Debug.LogException(ex);
                    // A parse failure returns null straight away, the same result as a timeout, so
                    // callers cannot tell the two apart.
                    return null;
                }
                foreach (var t in taskOutput.tasks)
                {
                    // Both desired and last status must be RUNNING. A task that is running but
                    // already scheduled to stop is skipped.
                    if (t.desiredStatus == TaskLifeCycle.RUNNING && t.lastStatus==TaskLifeCycle.RUNNING)
                    {
                        return t;
                    }
                }

                await Task.Delay(5000);
            }
            
            return null;
        }

        public static async Task<string> GetPublicIp(string cluster, string region, Action<string> onOutputLine = null)
        {
            // The wait is fixed at 2 minutes and takes no output delegate, so its polling output
            // is never forwarded to onOutputLine.
            var taskDetails = await WaitForRunningTask(cluster, region, TimeSpan.FromMinutes(2));
            if (taskDetails == null)
            {
                return null;
            }

            if (taskDetails.attachments == null || taskDetails.attachments.Count == 0)
            {
                return null;
            }
            
            // Only the first attachment is searched for the network interface. A task whose
            // interface sits in a later attachment gives null.
            foreach (var d in taskDetails.attachments[0].details)
            {
                if (d.name == "networkInterfaceId")
                {
                    return await GetPublicIpFromNetworkInterface(d.value, region, onOutputLine);
                }
            }

            return null;
        }
        /// <summary>
        /// Lookup and return the Public IP for the given network interface via EC2
        /// </summary>
        /// <param name="networkInterfaceId"></param>
        /// <param name="region"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        private static async Task<string> GetPublicIpFromNetworkInterface(string networkInterfaceId, string region, Action<string> onOutputLine = null)
        {
            var cliCommand = $"ec2 describe-network-interfaces --network-interface-ids {networkInterfaceId}";
            var awsOp = new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region);
            await RunAwsCliCommand(awsOp, onOutputLine);
            if (!awsOp.Success)
            {
                return null;
            }

            DescribeNetworkInterfacesOutput output;
            try
            {
                output = JsonConvert.DeserializeObject<DescribeNetworkInterfacesOutput>(awsOp.Output);
            } catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }

            // A task with no interface or no public IP (no Association) gives null.
            return output.NetworkInterfaces?.Count > 0 ? output.NetworkInterfaces[0].Association?.PublicIp : null;
        }



        /// <summary>
        /// Download the contents of an object in an S3 bucket
        /// </summary>
        /// <param name="bucket"></param>
        /// <param name="key"></param>
        /// <param name="region"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        public static async Task<string> GetS3ObjectContents(string bucket, string key, string region, Action<string> onOutputLine = null)
        {
            var s3Path = $"s3://{bucket}/{key}";
            var cliCommand = $"s3 cp {s3Path} -";
            
            var awsOperation = new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region);
            await RunAwsCliCommand(awsOperation, onOutputLine);
            
            if (!awsOperation.Success)
            {
                Debug.LogWarning($"Service validation will be limited, failed to retrieve from s3: {s3Path}");
                return null;
            }

            return awsOperation.Output;
        }

        /// <summary>
        /// Call Route53 to retrieve a list of the available domains for the current profile/region
        /// </summary>
        /// <returns></returns>
        public static async Task<List<HostedZoneInfo>> GetDomains()
        {
            var cliCommand = "route53 list-hosted-zones";
            // A null region leaves the region to the profile or CLI defaults. Route53 is a global
            // service.
            var awsOperation = new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, null);
            await RunAwsCliCommand(awsOperation);
            var allDomains = new List<HostedZoneInfo>();
            // Failure and parse errors both give an empty list, never null, so callers cannot tell
            // "no domains" from an error.
            if (awsOperation.Success) 
            {
                try {
                    var output = JsonConvert.DeserializeObject<ListHostedZoneOutput>(awsOperation.Output);
                    allDomains.AddRange(output.HostedZones);
                    return allDomains;
                }catch (Exception ex)
                {
                    Debug.LogException(ex);
                    return allDomains;
                }
               
            }

            return allDomains;
        }

        /// <summary>
        /// Calls ACM to retrieve a list of Certificates matching the given domain
        /// </summary>
        /// <param name="domainName"></param>
        /// <param name="region"></param>
        /// <returns></returns>
        public static async Task<List<CertificateSummaryListInfo>> GetCerts(string domainName, string region)
        {
            var cliCommand = "acm list-certificates";
            var awsOperation = new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region);
            await RunAwsCliCommand(awsOperation);
            var allCerts = new List<CertificateSummaryListInfo>();
            // One trailing dot is removed because Route53 zone names end in "." and ACM domain
            // names do not. For example, "example.com." matches certificates for "example.com" and
            // "*.example.com".
            var domainToMatch = domainName.EndsWith(".") ? domainName.Substring(0, domainName.Length - 1) : domainName;
            if (awsOperation.Success) 
            {
                try
                {
                    var output = JsonConvert.DeserializeObject<ListCertificatesOutput>(awsOperation.Output);
                    foreach (var c in output.CertificateSummaryList)
                    {
                        // This is a plain suffix match, so "myexample.com" also matches
                        // "example.com".
                        if (c.DomainName.EndsWith(domainToMatch))
                        {
                            allCerts.Add(c);
                        }
                    }
                    return allCerts;
                }catch(Exception ex)
                {
                    Debug.LogException(ex);
                    return allCerts;
                }
                
            }

            return allCerts;
        }

        /// <summary>
        /// Call s3 to download the given file from the source bucket to the destination path
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="sourceBucket"></param>
        /// <param name="region"></param>
        /// <param name="destinationPath"></param>
        /// <returns></returns>
        public static async Task<bool> CopyFileFromBucket(string filename, string sourceBucket, string region, string destinationPath)
        {
            // The output is buffered instead of streamed so it can be included in the warning when
            // the copy fails.
            var outputLines = new List<string>();

            var cliCommand = $"s3 cp s3://{sourceBucket}/{filename} {destinationPath}";
            var success = await RunAwsCliCommand(new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region), (l) =>
            {
                outputLines.Add(l);
            });

            if (!success)
            {
                Debug.LogWarning("Failed to find valid service validation file in the storage bucket..." + string.Join("\n", outputLines));
            }else{
                Debug.Log("Download service validation file succesfully...");
            }

            return success;
        }
        /// <summary>
        /// Call s3 to copy a local File too the destination bucket. 
        /// </summary>
        /// <param name="localfilePath"></param>
        /// <param name="destBucket"></param>
        /// <param name="destinationPath"></param>
        /// <param name="region"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        public static async Task<bool> CopyFileToBucket(string localfilePath, string destBucket, string destinationPath, string region, Action<string> onOutputLine = null)
        {
            var cliCommand = $"s3 cp {localfilePath} s3://{destBucket}/{destinationPath}";
            return await RunAwsCliCommand(new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region), onOutputLine);
        }

        /// <summary>
        /// Call s3 to copy the contents of one bucket to a path in another bucket
        /// </summary>
        /// <param name="sourceBucket"></param>
        /// <param name="destBucket"></param>
        /// <param name="destinationPath"></param>
        /// <param name="region"></param>
        /// <param name="onOutputLine">Delegate to receive stdio from the operation</param>
        /// <returns></returns>
        private static async Task<bool> CopyBucketToBucket(string sourceBucket, string destBucket, string destinationPath, string region, Action<string> onOutputLine = null)
        {
            var cliCommand = $"s3 cp s3://{sourceBucket} s3://{destBucket}/{destinationPath} --recursive";
            return await RunAwsCliCommand(new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region), onOutputLine);
        }

        public static async Task<bool> AwaitKeyExists(string key, string bucket, string region)
        {
            // Checks up to 12 times with 1 second between tries, so it gives up after about 12
            // seconds.
            for (int i=0; i<12; i++)
            {
                var cliCommand =$"s3 ls s3://{bucket}/{key}";
                var awsOp = new AwsCliCommand(cliCommand, LORVIBEXSettings.userSettings.aws.profile, region);
                // Success is taken from the ls exit status alone. A key that is only a prefix of
                // another key also counts.
                if (await RunAwsCliCommand(awsOp))
                {
                    return true;
                }

                await Task.Delay(1000);
            }

            return false;
        }

        public static async Task BackupStack(LorvibexServerStackSettings stack, string backupBucket, string backupPrefix, string templateFilePath, string templateFileName, Action<string> onOutputLine = null)
        {
            // Without a prefix, the path ends with DateTime.Now in the local culture format. It
            // may contain characters like '/' or ':', which add extra key levels.
            var basePath = (string.IsNullOrEmpty(backupPrefix))? $"Backups/{stack.identifier.name}/{stack.identifier.region}/{DateTime.Now}" : backupPrefix;

            var uploadCfTemplate = false;
            // A missing template file leaves uploadCfTemplate false, and the method throws before
            // the bucket copies run.
            if (File.Exists(templateFilePath))
            {
                uploadCfTemplate = await CopyFileToBucket(templateFilePath, backupBucket, $"{basePath}/{templateFileName}", stack.identifier.region, onOutputLine);
            }
            if (!uploadCfTemplate)
            {
                throw new Exception($"Failed to upload CDK Client Configuration file to bucket {backupBucket}, the stack will not be backed up due to the failure");
            }
            
            var tasks = new List<System.Threading.Tasks.Task<bool>>();
            // Both bucket copies run at the same time, and their output lines may arrive on
            // onOutputLine interleaved.
            tasks.Add(CopyBucketToBucket(stack.StorageS3Bucket, backupBucket, $"{basePath}/storage",stack.identifier.region, onOutputLine));
            tasks.Add(CopyBucketToBucket(stack.ManagementS3Bucket, backupBucket, $"{basePath}/management",stack.identifier.region, onOutputLine));
            await System.Threading.Tasks.Task.WhenAll(tasks);
            if (!tasks[0].Result)
            {
                throw new Exception($"Failed to upload storage bucket {stack.StorageS3Bucket} to {backupBucket}");
            }
            if (!tasks[1].Result)
            {
                throw new Exception($"Failed to upload management bucket {stack.ManagementS3Bucket} to {backupBucket}");
            }
        }
        
        
    }

}
