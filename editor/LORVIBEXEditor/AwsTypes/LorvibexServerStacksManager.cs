using LORVIBEX.Upgrading;
using LORVIBEXEditor;
using LORVIBEXEditor.Build;
using LORVIBEXEditor.Settings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXEditor.AwsTypes
{
    /// <summary>
    /// Manages server stacks (describes and updates).
    /// </summary>
    public static class LorvibexServerStacksManager
    {
        // Limit on the number of region refreshes running at the same time.
        const int s_regionRefreshLimit = 3;

        // Current state of the manager.
        static State s_state;

        // Contains any error that ocurred while updating data.
        static string s_status;

        // Settings for each found stack.
        static Dictionary<StackIdentifier, LorvibexServerStackSettings> s_stackSettings = new Dictionary<StackIdentifier, LorvibexServerStackSettings>();

        // List of regions that are currently being refreshed.
        static List<string> s_refreshingRegions = new List<string>();

        // List of stacks that are currently being refreshed.
        static List<StackIdentifier> s_refreshingStacks = new List<StackIdentifier>();

        // List of stacks that are currently being cleared.
        static List<StackIdentifier> s_clearingStacks = new List<StackIdentifier>();

        /// <summary>
        /// Name of file used to flag to the container to clear specified paths.
        /// </summary>
        public const string ClearFileFlagName = "clear_on_start";
        public const string ClearFilePrefix = ClearFileFlagName;

        /// <summary>
        /// Current state of the manager (busy/ready).
        /// </summary>
        public static State state
        {
            get { return s_state; }
            private set { s_state = value; }
        }

        /// <summary>
        /// Contains any error that occurred while updating stack info.
        /// </summary>
        public static string status
        {
            get { return s_status; }
            private set { s_status = value; }
        }

        /// <summary>
        /// All stacks found in the user's AWS.
        /// </summary>
        public static List<StackIdentifier> Stacks
        {
            get
            {
                // A copy is returned, so callers can iterate it while refreshes change the
                // dictionary.
                return new List<StackIdentifier>(s_stackSettings.Keys);
            }
        }

        /// <summary>
        /// List of regions that are currently being refreshed.
        /// </summary>
        public static List<string> RefreshingRegions
        {
            get { return s_refreshingRegions; }
            private set { s_refreshingRegions = value; }
        }

        /// <summary>
        /// List of stacks that are currently being refreshed.
        /// </summary>
        public static List<StackIdentifier> RefreshingStacks
        {
            get { return s_refreshingStacks; }
            private set { s_refreshingStacks = value; }
        }

        /// <summary>
        /// List of stacks that are currently being cleared.
        /// </summary>
        public static List<StackIdentifier> ClearingStacks
        {
            get { return s_clearingStacks; }
            private set { s_clearingStacks = value; }
        }

        public static string ClearFileFlagPath
        {
            get
            {
                // The flag file sits in the temporary build data folder under the fixed name
                // uploaded to the bucket.
                return Path.Combine(LORVIBEXBuildEvents.LocalTemporaryBuildDataTempFolder, ClearFileFlagName);
            }
        }

        /// <summary>
        /// Removes the specified stack from LORVIBEX.
        /// 
        /// This method does not remove the stack from AWS.
        /// </summary>
        /// <param name="identifier">Identifier of the stack to remove.</param>
        public static void RemoveStack(StackIdentifier identifier)
        {
            // First clear the data directory so as not to accumulate data.
            if (Directory.Exists(identifier.StackFolderPath))
            {
                Directory.Delete(identifier.StackFolderPath, recursive: true);
            }

            // The local data folder is deleted before this check, so it is removed even when the
            // stack is unknown to both dictionaries.
            if ( !s_stackSettings.ContainsKey(identifier) && 
                !LORVIBEXSettings.userSettings.serverSettings.stackSettings.ContainsKey(identifier) )
            {
                Debug.LogError("Tried to remove a stack not existing.");
                return;
            }

            if ( LORVIBEXSettings.userSettings.serverSettings.stackSettings.ContainsKey(identifier) )
            {
                LORVIBEXSettings.userSettings.serverSettings.stackSettings.Remove(identifier);
            }

            if ( s_stackSettings.ContainsKey(identifier) )
            {
                s_stackSettings.Remove(identifier);
            }

            // If the removed stack was selected, the selection is reset to an empty identifier
            // before saving.
            if ( LORVIBEXSettings.userSettings.serverSettings.selectedStack.Equals(identifier) )
            {
                LORVIBEXSettings.userSettings.serverSettings.selectedStack = new StackIdentifier();
            }

            LORVIBEXUserSettings.WriteUserSettings(LORVIBEXSettings.userSettings);
        }

        /// <summary>
        /// Deactivates the specified stack through AWS.
        /// </summary>
        /// <param name="identifier">Identifier of the stack to deactivate.</param>
        public static async void Deactivate(StackIdentifier identifier)
        {
            // The stack is described first so the Active and IsUnsupported checks below use
            // current data.
            await RefreshStack(identifier, false, false, false);
            // The stack stays marked as refreshing during teardown. The final RefreshStack call
            // removes the mark.
            if (!RefreshingStacks.Contains(identifier))
            {
                RefreshingStacks.Add(identifier);
            }
            // Teardown also runs for unsupported stacks even when they are not active.
            if ( s_stackSettings.ContainsKey(identifier) && 
                s_stackSettings[identifier] != null && 
                (s_stackSettings[identifier].Active || s_stackSettings[identifier].IsUnsupported) )
            {
                bool result = await LorvibexServerStackOperations.TeardownStack(s_stackSettings[identifier]);
                if (result)
                {
                    Debug.Log("Stack deactivated: " + identifier.name);
                }
                else
                {
                    Debug.LogError("Stack failed to be deactivated: " + identifier.name);
                }
            }
            else
            {
                Debug.LogError($"Couldn't deactivate stack");
            }

            // Adding a delay here to allow the server to stop.
            // Otherwise, a new description gets made while the server is still active.
            await Task.Delay(500);
            // This refresh picks up the post-teardown state and clears the refreshing mark set
            // above.
            await RefreshStack(identifier, false, false, false);
        }

        /// <summary>
        /// Returns whether or not the specified stack is currently in a transition stage.
        /// </summary>
        /// <param name="identifier">Identifier of stack to check.</param>
        /// <returns>True if the stack is transitioning, false otherwise.</returns>
        public static bool InProgress(StackIdentifier identifier)
        {
            // Stacks marked Removed never count as in progress, even when their last description
            // said otherwise.
            return
                s_stackSettings.ContainsKey(identifier) &&
                s_stackSettings[identifier] != null && 
                s_stackSettings[identifier].InProgress &&
                !s_stackSettings[identifier].Removed;
        }

        /// <summary>
        /// Returns whether or not the specified stack is using an unsupported version of LORVIBEX. 
        /// </summary>
        /// <param name="identifier">Identifier of stack to check.</param>
        /// <returns>True if the stack is running an unsupported version of LORVIBEX, false if it is supported.</returns>
        public static bool IsUnsupported(StackIdentifier identifier)
        {
            return
                s_stackSettings.ContainsKey(identifier) &&
                s_stackSettings[identifier] != null && 
                s_stackSettings[identifier].IsUnsupported &&
                !s_stackSettings[identifier].Removed;
        }

        /// <summary>
        /// Gets the state of the specified stack.
        /// </summary>
        /// <param name="identifier">Identifier of stack to check.</param>
        /// <returns>The state of the stack (via description of the status).</returns>
        public static string GetStackState(StackIdentifier identifier)
        {
            // Unknown stacks, or stacks stored with null settings, report the unknown text instead
            // of throwing.
            if ( !s_stackSettings.ContainsKey(identifier) || s_stackSettings[identifier] == null )
            {
                return Constants.UNKNOWN_TEXT;
            }

            return s_stackSettings[identifier].StackState;
        }

        /// <summary>
        /// Clears all storage associated with the specified stack. (Except builds.)
        /// 
        /// This results in a service restart. 
        /// </summary>
        /// <param name="stackId">ID of stack to be cleared.</param>
        public static async void Clear(StackIdentifier stackId)
        {
            // An unknown stack is described first. If it is still missing afterwards, the stack
            // could not be found.
            if ( !s_stackSettings.ContainsKey(stackId) )
            {
                await RefreshStack(stackId, true, true, true);
            }
            if ( !s_stackSettings.ContainsKey(stackId) )
            {
                Debug.LogError(Constants.BucketPanel.COULD_NOT_FIND_SETTINGS_MSG);
                return;
            }

            var settings = s_stackSettings[stackId];
            // Clearing needs a running stack, so inactive or removed stacks are rejected before
            // any task is stopped.
            if ( (settings == null) || !settings.Active || settings.Removed )
            {
                Debug.LogError(Constants.BucketPanel.INACTIVE_STACK_MSG);
                return;
            }

            string region = settings.identifier.region;

            // The stack stays in ClearingStacks until the restarted task is running or
            // CancelClearing removes it.
            ClearingStacks.Add(stackId);

            string clusterId = settings.ClusterId;
            string serviceId = settings.ServiceId;

            // First we need to stop the task
            bool result = await LorvibexServerStackOperations.StopAllTasks(clusterId, serviceId, Constants.StacksPanel.DEACTIVATED_VIA_CLEAR_STACK_STATE, region);
            // Failures from here on are only logged, and the sequence keeps going to the restart
            // so the service isn't left stopped.
            if (!result)
            {
                Debug.LogError($"Failed to stop all tasks on {stackId}.");
            }

            // The bucket is emptied only after the tasks have stopped or the one-minute wait has
            // ended, so a running container is less likely to write into it during the wipe.
            await LorvibexServerStackOperations.WaitForTasksToStop(clusterId, region, TimeSpan.FromMinutes(1));

            result = await LorvibexServerStackOperations.ClearBucket(settings.StorageS3Bucket, settings.identifier.region);
            if (!result)
            {
                Debug.LogError( "Failed to clear bucket " + settings.StorageS3Bucket );
            }

            // Let's create the directory in case it doesn't exist...
            Directory.CreateDirectory(LORVIBEXBuildEvents.LocalTemporaryBuildDataTempFolder);
            // The local flag file is written once and reused by later clears, since only its
            // presence in the bucket matters.
            if ( !File.Exists( ClearFileFlagPath ) )
            {
                File.WriteAllText( ClearFileFlagPath, "This is a flag so the container knows what to do. Do not delete on server." );
            }

            // The flag goes into the management bucket, not the storage bucket, under the fixed
            // name ClearFileFlagName.
            result = await LorvibexServerStackOperations.CopyFileToBucket(ClearFileFlagPath, settings.ManagementS3Bucket, ClearFileFlagName, settings.identifier.region);
            if (!result)
            {
                Debug.LogError("Failed to set flag file on S3 bucket " + settings.StorageS3Bucket);
            }

            // Restart
            result = await LorvibexServerStackOperations.SetDesiredCount(clusterId, serviceId, 1, region);
            if (!result)
            {
                Debug.LogError($"Failed to restart {stackId} stack.");
            }

            await LorvibexServerStackOperations.WaitForRunningTask(clusterId, region, TimeSpan.FromMinutes(2));

            // CancelClearing may already have removed the entry, so its presence is checked first.
            if (ClearingStacks.Contains(stackId))
            {
                ClearingStacks.Remove(stackId);
            }

            // The cleared event is raised only when deploy data for the stack can be obtained.
            if ( AutoSettings.TryGetStackServiceUris( stackId, out var serverIPs, out var sslPinning ) )
            {
                LORVIBEX.Settings.BuiltinUriProvider backendUrl = new LORVIBEX.Settings.BuiltinUriProvider( serverIPs, sslPinning );
                var eventParams = new LORVIBEXBuildEventParams
                {
                    BackendType = LORVIBEX.DeployEnvSettings.BACKEND_TYPE.AWS_FARGATE,
                    UriProvider = backendUrl,
                    StackId = stackId
                };
                LORVIBEXBuildEvents.PostStackCleared?.Invoke( eventParams );
            }
        }

        /// <summary>
        /// Cancels the clearing of the given stack.
        /// </summary>
        /// <param name="stack"></param>
        public static void CancelClearing(StackIdentifier stack)
        {
            if (ClearingStacks.Contains(stack))
            {
                ClearingStacks.Remove(stack);
            }
        }

        /// <summary>
        /// Restarts the specified stack.
        /// </summary>
        /// <param name="stackId">ID of stack to be restarted.</param>
        public static async void Restart(StackIdentifier stackId)
        {
            // Refresh the stack first if it isn't known yet.
            if ( !s_stackSettings.ContainsKey(stackId) )
            {
                await RefreshStack(stackId, false, false, false);
            }
            if ( !s_stackSettings.ContainsKey(stackId) )
            {
                Debug.LogError(Constants.BucketPanel.COULD_NOT_FIND_SETTINGS_MSG);
                return;
            }

            var settings = s_stackSettings[stackId];
            // Unlike Clear, Restart also runs on inactive or removed stacks. It only requires that
            // settings exist.
            if ( settings == null )
            {
                Debug.LogError(Constants.BucketPanel.INACTIVE_STACK_MSG);
                return;
            }

            string region = settings.identifier.region;
            string clusterId = settings.ClusterId;
            string serviceId = settings.ServiceId;

            // First we need to stop the task
            bool result = await LorvibexServerStackOperations.StopAllTasks(clusterId, serviceId, Constants.StacksPanel.DEACTIVATED_VIA_RESTART_STATE, region);
            if (!result)
            {
                Debug.LogError($"Failed to stop all tasks on {stackId}.");
            }

            await LorvibexServerStackOperations.WaitForTasksToStop(clusterId, region, TimeSpan.FromMinutes(1));

            result = await LorvibexServerStackOperations.SetDesiredCount(clusterId, serviceId, 1, region);
            if (!result)
            {
                Debug.LogError($"Failed to restart {stackId} stack.");
            }

            await LorvibexServerStackOperations.WaitForRunningTask(clusterId, region, TimeSpan.FromMinutes(2));

            // Finally update the IP for dns disabled servers
            if ( !settings.UseDNS )
            {
                settings.PublicIp = await LorvibexServerStackOperations.GetPublicIp(settings.ClusterId, region);
            }
        }

        public static async void RefreshStacksInAllRegions()
        {
            if ( LORVIBEXSettings.userSettings.aws.regions != null )
            {
                var regions = new List<string>(LORVIBEXSettings.userSettings.aws.regions);
                // The list is replaced with every configured region before any refresh starts, so
                // the UI sees all of them as busy at once. Each RefreshStacksInRegion call removes
                // only its own region when it finishes.
                RefreshingRegions = new List<string>(regions);
                var refreshingTasks = new List<Task>();
                while ( regions.Count > 0 )
                {
                    // Up to four region refreshes run at once. A new one starts while three or
                    // fewer are pending, because the check uses <= s_regionRefreshLimit. With six regions,
                    // four start at once, and each later region waits for one of those to finish.
                    if ( (regions.Count > 0) && (refreshingTasks.Count <= s_regionRefreshLimit) )
                    {
                        // Start a new task
                        string region = regions[0];
                        regions.RemoveAt(0);
                        Task t = RefreshStacksInRegion( region );
                        refreshingTasks.Add( t );
                    }
                    else
                    {
                        // Wait for one to finish
                        Task t = await Task.WhenAny( refreshingTasks.ToArray() );
                        refreshingTasks.Remove( t );
                    }
                }

                // The loop exits as soon as every region has been started, so the refreshes still
                // running are awaited here.
                await Task.WhenAll(refreshingTasks);
            }
        }

        public static async Task RefreshStacksInRegion(string region)
        {
            if (!RefreshingRegions.Contains(region))
            {
                RefreshingRegions.Add(region);
            }

            var command = new AwsCliCommand(Constants.StacksPanel.DESCRIBE_STACKS_COMMAND, LORVIBEXSettings.userSettings.aws.profile, region, Constants.JSON_OUTPUT_FORMAT);
            await command.RunWait();
            if ( command.Success )
            {
                var stackData = JsonConvert.DeserializeObject<LorvibexServerStackDescriptions>(command.Output);
                // Settings for the found stacks are stored and saved first. The Removed flags
                // below then act on the entries as they stand after that update.
                await UpdateStackSettings(stackData, region, refreshIP: true, refreshSettings: true, refreshCerts: true);

                // Remove not found stacks (those that were previously described)
                var foundStacks = new HashSet< StackIdentifier >();
                foreach ( var foundStack in stackData.Stacks )
                {
                    foundStacks.Add( new StackIdentifier(foundStack.StackName,region) );
                }

                // Stacks stored for this region that the description no longer lists are kept in
                // the user settings but flagged as Removed. Stacks in other regions are left
                // untouched.
                foreach ( var entry in LORVIBEXSettings.userSettings.serverSettings.stackSettings )
                {
                    var stackId = entry.Value.identifier;
                    if ( (stackId.region == region) && 
                         !foundStacks.Contains(stackId) )
                    {
                        entry.Value.Removed = true;
                    }
                }
            }
            else
            {
                LorvibexServerStacksManager.status = $"Error describing stacks: {command.Error}";
            }

            // The region is removed whether or not the describe succeeded, so it is never left
            // marked as refreshing after a failure.
            RefreshingRegions.Remove(region);
        }

        /// <summary>
        /// Updates the status of all LORVIBEX stacks.
        /// 
        /// This method also extract the deploy time versions from them.
        /// </summary>
        /// <returns></returns>
        public static async Task RefreshAllStacks()
        {
            // First obtain a list of stacks
            List<StackIdentifier> stackIdList = new List<StackIdentifier>();
            foreach ( var serverConfig in LORVIBEXSettings.userSettings.serverSettings.stackSettings )
            {
                var stackId = serverConfig.Value.identifier;
                stackIdList.Add(stackId);
            }

            // For stacks actual refresh
            RefreshingStacks = new List<StackIdentifier>(stackIdList);

            List<Task> describeTasks = new List<Task>();
            // All stacks are described in parallel with no limit, unlike the region refresh.
            foreach (var stackId in stackIdList)
            {
                var t = RefreshStack(stackId, true, true, true);
                describeTasks.Add(t);
            }

            await Task.WhenAll(describeTasks);
        }

        /// <summary>
        /// Refreshes the stack with the provided ID.
        /// </summary>
        /// <param name="stackId">Identifier of the stack to refresh.</param>
        /// <param name="refreshIP">Whether or not the IP should be updated</param>
        /// <param name="refreshSettings">Whether or not the LorvibexServerStackSettings should be updated</param>
        /// <param name="refreshCerts">Whether or not the certificates used by this stack should be refreshed.</param>
        /// <returns></returns>
        public static async Task RefreshStack(StackIdentifier stackId, bool refreshIP = true, 
                                              bool refreshSettings = true, bool refreshCerts = true)
        {
            // The stack may already be listed by RefreshAllStacks or Deactivate, so it is added
            // only once.
            if (!RefreshingStacks.Contains(stackId))
            {
                RefreshingStacks.Add(stackId);
            }
            
            string describeArgs = Constants.StacksPanel.DESCRIBE_STACKS_COMMAND + " --stack-name " + stackId.name;
            var command = new AwsCliCommand(describeArgs, LORVIBEXSettings.userSettings.aws.profile, stackId.region, Constants.JSON_OUTPUT_FORMAT);
            await command.RunWait();
            if (!command.Success)
            {
                LorvibexServerStacksManager.status = $"Error describing stacks: {command.Error}";
                var updatedSettings = new LorvibexServerStackSettings()
                {
                    identifier = new StackIdentifier()
                    {
                        name = stackId.name,
                        region = stackId.region
                    }
                };

                // When settings for the stack already exist, that same object is changed below, so
                // the stored entry itself is flagged as removed instead of being replaced by a
                // blank one.
                if ( LORVIBEXSettings.userSettings.serverSettings.stackSettings.ContainsKey( stackId ) )
                {
                    updatedSettings = LORVIBEXSettings.userSettings.serverSettings.stackSettings[stackId];
                }

                updatedSettings.Active = false;
                updatedSettings.Removed = true;
                updatedSettings.IsUnsupported = false;
                updatedSettings.InProgress = false;
                updatedSettings.StackState = Constants.REMOVED_STATE;

                // The local data folder, including any pulled certificate, is deleted when the
                // stack can no longer be described.
                if (Directory.Exists(stackId.StackFolderPath))
                {
                    Directory.Delete(stackId.StackFolderPath, recursive: true);
                }

                LORVIBEXUserSettings.WriteUserSettings(LORVIBEXSettings.userSettings);

                // After a failed describe the stack is kept in the manager with Removed set, not
                // dropped. InProgress and IsUnsupported therefore return false for it, and
                // GetStackState returns the removed state.
                s_stackSettings[stackId] = updatedSettings;
            }
            else
            {
                var stackData = JsonConvert.DeserializeObject<LorvibexServerStackDescriptions>(command.Output);
                await UpdateStackSettings(stackData, stackId.region, refreshIP, refreshSettings, refreshCerts);
            }

            // The stack is removed from the list on both the success and the failure path.
            RefreshingStacks.Remove(stackId);
        }

        // Updates the data from AWS for the given stack.
        static async Task UpdateStackSettings(LorvibexServerStackDescriptions stackData, string region, 
                                              bool refreshIP = true, bool refreshSettings = true, bool refreshCerts = true)
        {
            foreach (var stackConfig in stackData.Stacks)
            {
                // Only stacks flagged both as LORVIBEX and as Fargate are stored. All others in the
                // description are ignored.
                if (stackConfig.IsLORVIBEX &&
                    stackConfig.IsFargate)
                {
                    var stackId = new StackIdentifier()
                    {
                        name = stackConfig.StackName,
                        region = region
                    };

                    var ipToUse = Constants.UNKNOWN_TEXT;
                    SoSerializationResult soSerialization = null;
                    bool pullCertificate = false;

                    // IP, serialization and certificate lookups happen only for stacks in a
                    // completed create or update state that have a management bucket. Other stacks
                    // keep the unknown IP and no serialization.
                    if ( (stackConfig.StackStatus == Constants.StackStatus.CREATE_COMPLETE ||
                         stackConfig.StackStatus == Constants.StackStatus.UPDATE_COMPLETE  ||
                         stackConfig.StackStatus == Constants.StackStatus.UPDATE_ROLLBACK_COMPLETE ) &&
                         !string.IsNullOrEmpty( stackConfig.ManagementS3Bucket ) )
                    {
                        if (refreshIP && !stackConfig.UseDNS)
                        {
                            ipToUse = await LorvibexServerStackOperations.GetPublicIp(stackConfig.ClusterId, region);
                        }

                        if (refreshSettings)
                        {
                            soSerialization = await GetSoSerializationFromS3(stackConfig, region);
                        }

                        // A certificate is pulled only for stacks that don't use DNS, and only
                        // when certificate refresh was requested.
                        pullCertificate = refreshCerts && !stackConfig.UseDNS;
                    }

                    // When refreshIP is false or the stack uses DNS, the stored PublicIp becomes
                    // the unknown text, not the earlier address.
                    var updatedSettings = LorvibexServerStacksManager.AssignDataToStackSettings(stackConfig, region, ipToUse, soSerialization);

                    if (pullCertificate)
                    {
                        await PullCertificateFromAWS(updatedSettings);
                    }

                    // A new settings object replaces any previous entry for this stack, so values
                    // set locally, such as a PublicIp from Restart, are overwritten.
                    s_stackSettings[stackId] = updatedSettings;
                }
            }

            // We need to copy the stack data into the user local settings instead of referencing.
            foreach (var entry in s_stackSettings)
            {
                // The manager's entries are written into the user settings under the same keys, so
                // both dictionaries hold the same settings objects afterwards.
                LORVIBEXSettings.userSettings.serverSettings.stackSettings[entry.Key] = entry.Value;
            }

            // The user settings are saved even when no stack in the description passed the
            // LORVIBEX/Fargate filter.
            LORVIBEXUserSettings.WriteUserSettings(LORVIBEXSettings.userSettings);
        }

        // Assigns data to the given LorvibexServerStackSettings from the given stack and IP.
        static LorvibexServerStackSettings AssignDataToStackSettings(LorvibexServerStackDescription stack, string region, string ip, SoSerializationResult soSerialization)
        {
            LorvibexServerStackSettings updatedSettings = new LorvibexServerStackSettings();
            StackIdentifier identifier = new StackIdentifier
            {
                name = stack.StackName,
                region = region
            };
            updatedSettings.identifier = identifier;
            updatedSettings.debug = stack.IsDebug;
            updatedSettings.StorageS3Bucket = stack.StorageS3Bucket;
            updatedSettings.ManagementS3Bucket = stack.ManagementS3Bucket;
            updatedSettings.ClusterId = stack.ClusterId;
            updatedSettings.ServiceId = stack.ServiceId;
            updatedSettings.StackState = stack.StackStatus;
            updatedSettings.Active = stack.IsActive;
            // A fresh description always clears the Removed flag, so a stack that reappears in AWS
            // becomes usable again.
            updatedSettings.Removed = false; // Special flag to determine if a stack has been removed.
            updatedSettings.InProgress = stack.InProgress;
            updatedSettings.IsUnsupported = stack.IsUnsupported;
            updatedSettings.CpuUnits = stack.CpuUnits;
            updatedSettings.Memory = stack.Memory;
            updatedSettings.Domain = stack.Domain;
            updatedSettings.Subdomain = stack.Subdomain;
            updatedSettings.HostedZoneId = stack.HostedZoneId;
            updatedSettings.UseDNS = stack.UseDNS;
            updatedSettings.EnableREST = stack.RESTEnabled;
            updatedSettings.EnableQuic = stack.QuicEnabled;
            updatedSettings.ClearStorageOnDeploy = stack.ClearStorageOnDeploy;
            updatedSettings.SendExceptionsToClient = stack.SendExceptionsToClient;
            updatedSettings.ServerLogLevel = stack.ServerLogLevel;
            updatedSettings.Cert = stack.Cert;
            updatedSettings.Versions = ParseServerVersions( stack.Versions );
            updatedSettings.AuthServerConfigs = ParseAuthServerConfigs( stack.AuthServerConfigs );
            updatedSettings.SoEnv = ParseAdditionalVars( stack.SoEnv );
            updatedSettings.PublicIp = ip;
            if ( soSerialization != null )
            {
                // With no result the SoSerialization field keeps whatever default a new settings
                // object has.
                updatedSettings.SoSerialization = soSerialization.SerializationInfo;
            }
            return updatedSettings;
        }

        class SoSerializationResult
        {
            public SoSerializationInfo SerializationInfo = new SoSerializationInfo();
        }

        static async Task<SoSerializationResult> GetSoSerializationFromS3(LorvibexServerStackDescription stack, string region)
        {
            string serializationInfo = await LorvibexServerStackOperations.GetS3ObjectContents(stack.ManagementS3Bucket,
                                                                                Constants.BackendOSDefinitions.DEFINITIONS_BASE_FILENAME,
                                                                                region);
            SoSerializationResult result = new SoSerializationResult();

            // An empty or missing so.json returns a result holding a default SoSerializationInfo,
            // not null.
            if ( string.IsNullOrWhiteSpace( serializationInfo ) )
            {
                Debug.LogWarning( "Could not find so.json. You need to create the so.json file if you want to make separate builds." );
                return result;
            }

            try
            {
                // The raw JSON is saved for the stack only when deserialization doesn't throw. On
                // an exception SerializationInfo keeps its default instance.
                result.SerializationInfo = JsonConvert.DeserializeObject<SoSerializationInfo>( serializationInfo );
                SerializationManager.Save( new StackIdentifier { name = stack.StackName, region = region }, serializationInfo );
            }
            catch ( Exception ex )
            {
                Debug.LogException( ex );
            }

            return result;
        }

        static async Task PullCertificateFromAWS( LorvibexServerStackSettings settings )
        {
            // The bucket is checked before copying so that a missing certificate is logged as not
            // found, not as a copy failure.
            var doesExist = await LorvibexServerStackOperations.AwaitKeyExists(Constants.CERT_FILE_NAME,
                                                                          settings.ManagementS3Bucket,
                                                                          settings.identifier.region);
            if (doesExist)
            {
                if (!Directory.Exists(settings.identifier.StackFolderPath))
                {
                    // The stack folder may have been deleted by RemoveStack or a failed refresh,
                    // so it is recreated before copying.
                    Directory.CreateDirectory(settings.identifier.StackFolderPath);
                }

                bool success = await LorvibexServerStackOperations.CopyFileFromBucket(Constants.CERT_FILE_NAME, settings.ManagementS3Bucket,
                                                                                 settings.identifier.region, settings.identifier.StackFolderPath);

                if (!success)
                {
                    Debug.LogError("Failure copying " + Constants.CERT_FILE_NAME + " from " + settings.ManagementS3Bucket
                                    + " to data folder for stack "+ settings.identifier.name + ".");
                }
            }
            else
            {
                Debug.LogError(Constants.CERT_FILE_NAME + " not found in " + settings.ManagementS3Bucket
                                + " for stack " + settings.identifier.name + ".");
            }
        }

        // Parses the server versions as described by CF.
        static LORVIBEX.ServerObjects.ServerObjectsVersion ParseServerVersions(string cfVersions)
        {
            try
            {
                var result = JsonConvert.DeserializeObject<LORVIBEX.ServerObjects.ServerObjectsVersion>(cfVersions);
                // Deserializing a null or "null" string gives null, which is turned into an empty
                // versions object.
                if (result == null)
                {
                    return new LORVIBEX.ServerObjects.ServerObjectsVersion();
                }

                return result;
            }
            catch
            {
                return new LORVIBEX.ServerObjects.ServerObjectsVersion();
            }
        }

        static LORVIBEX.ServerObjects.AuthServerConfigs ParseAuthServerConfigs(string cfConfigs)
        {
            LORVIBEX.ServerObjects.AuthServerConfigs result = null;
            try
            {
                result = JsonConvert.DeserializeObject<LORVIBEX.ServerObjects.AuthServerConfigs>(cfConfigs);
            }
            catch
            {
            }

            // Callers always get an object with a non-null allowedAuthServerIds list, even when
            // the JSON is missing, malformed or lacks the list.
            if (result == null || result.allowedAuthServerIds == null)
            {
                result = new LORVIBEX.ServerObjects.AuthServerConfigs
                {
                    allowedAuthServerIds = new List<string>()
                };
                return result;
            }

            return result;
        }

        // Parses env variables as described by CF.
        static List<Tuple<string, string>> ParseAdditionalVars(string cfEnvVars)
        {
            try
            {
                var result = JsonConvert.DeserializeObject<Dictionary<string, string>>(cfEnvVars);
                if (result == null)
                {
                    return new List<Tuple<string, string>>();
                }

                List<Tuple<string, string>> tuples = new List<Tuple<string, string>>();

                // The user variables, then the defaults, then the old API version name are
                // gathered only as a set of known keys. The result keeps only the CloudFormation
                // variables whose key is in none of them. For example, if CF lists the keys A and
                // B and only A is a user variable, only B is returned.
                Dictionary<string, string> allCurrentVars = new Dictionary<string, string>();
                // First add in the user variables
                foreach ( var kvp in LORVIBEXSettings.userSettings.envVars )
                {
                    allCurrentVars[kvp.Item1] = kvp.Item2;
                }
                // Then the defaults
                foreach( var defaultVars in LORVIBEX.ServerObjects.ServerEnv.DefaultVars )
                {
                    allCurrentVars[defaultVars.Key] = defaultVars.Value;
                }
                allCurrentVars[LORVIBEXBuildEvents.OLD_API_VERSION_ENV_VAR_NAME] = ServerApiVersion.DefaultAPIVersion;
                foreach (var cfPair in result)
                {
                    if ( !allCurrentVars.ContainsKey( cfPair.Key ) )
                    {
                        // This one is new!
                        tuples.Add( new Tuple<string, string>( cfPair.Key, cfPair.Value ) );
                    }
                }
                return tuples;
            }
            catch
            {
                // Any parse failure, including null or malformed JSON, yields an empty list
                // instead of an exception.
                return new List<Tuple<string, string>>();
            }
        }

        /// <summary>
        /// Enum representing the LorvibexServerStacksManager states.
        /// </summary>
        public enum State
        {
            INITIALIZING,
            READY
        }
    }
}
