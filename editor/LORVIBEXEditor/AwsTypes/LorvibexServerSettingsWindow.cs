/*
 * An editor window for choosing a local credentials profile, managing a list of regions and acting
 * on deployed stacks. Each time it is drawn, it takes two copies of the user settings: one is kept
 * as the baseline and the other is edited by the profile, region and stack sections. The edited
 * copy is stored and written out only when it differs from the baseline. Profile discovery and
 * profile verification run as unawaited tasks tracked by static flags, and region and stack
 * refreshes are tracked in the manager's collections. While any of these is active, an
 * EditorApplication.update handler repaints the window on every tick, and it detaches itself once
 * all of them are idle.
 */
using LORVIBEX;
using LORVIBEX.Networking;
using LORVIBEXEditor.Settings;
using LORVIBEX.ServerObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEditor;
using UnityEngine;
using System.Security.Cryptography.X509Certificates;

namespace LORVIBEXEditor.AwsTypes
{
    public class LorvibexServerSettingsWindow : EditorWindow
    {
        /// <summary>
        /// Kept across OnGUI passes so the scroll view does not jump back to the top on each
        /// repaint.
        /// </summary>
        Vector2 _scrollPos;

        [MenuItem("LORVIBEX/Stack Manager")]
        public static void ShowWindow()
        {
            // GetWindow returns the open window if there is one and creates it otherwise, so the
            // title is reassigned on every menu click.
            EditorWindow.GetWindow(typeof(LorvibexServerSettingsWindow)).titleContent = new GUIContent(gk.hl.Cv());
        }

        /// <summary>
        /// These flags are static, so every instance of the window shares them and they outlive a
        /// closed window. _refreshLoopAttached stops OnEditorUpdate from being added to
        /// EditorApplication.update twice.
        /// </summary>
        private static bool _refreshLoopAttached;
        private static bool _discoveringProfiles;
        private static bool _verifyingProfile;
        /// <summary>
        /// The profile last sent for verification. OnGUI compares the selection against it so that
        /// a profile is verified once rather than on every repaint. The discovery button clears it
        /// so the current profile is verified again.
        /// </summary>
        private static string _lastVerifiedProfile;

        /// <summary>
        /// Cached statically and loaded in OnEnable, where editor assets can be fetched.
        /// </summary>
        private static Texture2D _errorIcon;

        private void OnEnable()
        {
            //Load assets that can't be directly initialized.
            if (_errorIcon == null)
                _errorIcon = EditorGUIUtility.IconContent(gk.hl.CW()).image as Texture2D;

            // Discovery starts only when no profiles are known and none is already running, so
            // reopening the window does not restart it.
            if (LorvibexServerProfiles.LocalProfiles.Count == 0 && !_discoveringProfiles)
                DiscoverLocalProfilesAsync();
        }

        /// <summary>
        /// The flag is set for the whole await and cleared in finally, so the window cannot stay in
        /// the discovering state if discovery throws. Callers do not await this task, and the
        /// repaint redraws the new profile list.
        /// </summary>
        private async Task DiscoverLocalProfilesAsync()
        {
            try
            {
                _discoveringProfiles = true;
                await LorvibexServerProfiles.DiscoverLocalProfilesAsync();
            }
            finally
            {
                _discoveringProfiles = false;
                Repaint();
            }
        }

        private async Task VerifyProfileAsync(string profile)
        {
            // An empty profile returns here without setting _lastVerifiedProfile, so OnGUI calls
            // this again on later passes and each call returns at once.
            if (string.IsNullOrEmpty(profile))
                return;

            try
            {
                _verifyingProfile = true;
                // Recorded before the await, so OnGUI does not start a second verification of the
                // same profile while this one runs.
                _lastVerifiedProfile = profile;
                await LorvibexServerProfiles.RefreshProfiles(new[] { profile });
            }
            finally
            {
                _verifyingProfile = false;
                Repaint();
            }
        }

        private void AttachUpdateLoop()
        {
            // Attach and detach are both idempotent because OnGUI calls attach on every pass while
            // work is pending.
            if (_refreshLoopAttached)
                return;
            _refreshLoopAttached = true;

            EditorApplication.update += OnEditorUpdate;
        }

        private void DetachUpdateLoop()
        {
            if (!_refreshLoopAttached)
                return;
            _refreshLoopAttached = false;

            EditorApplication.update -= OnEditorUpdate;
        }

        /// <summary>
        /// Runs on every editor tick while attached, keeping progress labels current. After
        /// detaching it still repaints once, so the finished state is drawn.
        /// </summary>
        private void OnEditorUpdate()
        {
            if (LorvibexServerStacksManager.RefreshingRegions.Count == 0
                && LorvibexServerStacksManager.RefreshingStacks.Count == 0
                && !_discoveringProfiles
                && !_verifyingProfile)
            {
                DetachUpdateLoop();
            }


            Repaint();
        }

        void OnGUI()
        {
            // curUserSettings is the baseline and nextUserSettings takes every edit. Comparing the
            // two at the end decides whether anything is saved.
            LORVIBEXUserSettings curUserSettings = LORVIBEXSettings.userSettings.Copy();
            LORVIBEXUserSettings nextUserSettings = curUserSettings.Copy();
            var oldProfile = curUserSettings.aws.profile;

            _scrollPos = EditorGUILayout.BeginScrollView(_scrollPos);

            EditorGUILayout.BeginHorizontal();
            GUILayout.Label(gk.hl.Cw(), EditorStyles.boldLabel);
            if (GUILayout.Button(gk.hl.BB(), GUILayout.Width(75)))
            {
                DiscoverLocalProfilesAsync();
                // Clearing this makes the selected profile be verified again once the profile list
                // has been rediscovered.
                _lastVerifiedProfile = null;
            }

            EditorGUILayout.EndHorizontal();


            // While discovery runs, the profile popup and its details are replaced by a single
            // status label.
            if (_discoveringProfiles)
            {
                EditorGUILayout.LabelField(gk.hl.CX());
            }
            else
            {
                var profiles = LorvibexServerProfiles.LocalProfiles.ToList();
                // Index 0 holds an empty entry that stands for no profile; it is added only when
                // discovery did not already return one.
                if (!profiles.Contains(string.Empty))
                    profiles.Insert(0, string.Empty);

                // A saved profile that is not in the list falls back to index 0. For example, a
                // saved "dev" with the list ["", "a", "b"] gives -1, then 0, so the edited
                // settings get the empty profile.
                var currentProfileIndex = profiles.IndexOf(oldProfile);
                if (currentProfileIndex < 0)
                    currentProfileIndex = 0;


                GUIContent[] profileLabels = new GUIContent[profiles.Count];
                for (int i = 0; i < profiles.Count; i++)
                {
                    Texture2D icon = null;
                    // Profiles with an entry in ProfileMissingPermissions are marked with the
                    // error icon. The empty entry is never marked.
                    if (!string.IsNullOrEmpty(profiles[i])
                        && LorvibexServerProfiles.ProfileMissingPermissions.ContainsKey(profiles[i]))
                    {
                        icon = _errorIcon;
                    }

                    profileLabels[i] = new GUIContent(profiles[i], icon);
                }

                var selectedProfileIndex =
                    EditorGUILayout.Popup(
                        new GUIContent(gk.hl.Cx()),
                        currentProfileIndex,
                        profileLabels);

                nextUserSettings.aws.profile = profiles[selectedProfileIndex];

                // A new selection starts verification only when none is already running, so at
                // most one runs at a time. A profile picked during a running verification is
                // verified on a later pass.
                if (nextUserSettings.aws.profile != _lastVerifiedProfile && !_verifyingProfile)
                    VerifyProfileAsync(nextUserSettings.aws.profile);

                if (!string.IsNullOrEmpty(
                    nextUserSettings.aws.profile))
                {
                    // This placeholder is shown until an account id for the profile is known.
                    var accountId = gk.hl.CY();
                    if (LorvibexServerProfiles.ProfileAccountIds.TryGetValue(nextUserSettings.aws.profile, out var knownAccountId))
                        accountId = knownAccountId;
                    EditorGUILayout.LabelField(gk.hl.Cy(), accountId, GUILayout.MinWidth(300));
                }


                // The error box is shown only when the permission lookup finds at least one
                // missing permission, which are listed joined into one message.
                if (LorvibexServerProfiles.ProfileMissingPermissions.TryGetValue(nextUserSettings.aws.profile,
                        out var missingPermissions)
                    && missingPermissions.Count > 0)
                {
                    EditorGUILayout.HelpBox(gk.hl.CZ() + string.Join(gk.hl.ba(), missingPermissions), MessageType.Error);
                }


                if (_verifyingProfile)
                {
                    EditorGUILayout.LabelField(gk.hl.Cz());
                }
            }


            DrawRegionsSection(curUserSettings, nextUserSettings);

            DrawStacksSection(nextUserSettings);

            EditorGUILayout.EndScrollView();

            // Both the in-memory settings and the settings file are updated, and only when an edit
            // changed something.
            if (!nextUserSettings.Equals(curUserSettings))
            {
                LORVIBEXSettings.userSettings = nextUserSettings;
                LORVIBEXUserSettings.WriteUserSettings(LORVIBEXSettings.userSettings);
            }

            // This check runs on every pass, so work started by a button earlier in this same pass
            // also attaches the loop.
            if (LorvibexServerStacksManager.RefreshingRegions.Count != 0
                || LorvibexServerStacksManager.RefreshingStacks.Count != 0
                || _discoveringProfiles
                || _verifyingProfile)
            {
                // attach the refresh loop if we are polling but it hasn't been attached
                AttachUpdateLoop();
            }
        }

        /// <summary>
        /// Starts from the full region list and removes the regions in the baseline settings. Each
        /// row's popup then offers only its own region plus unused ones, so two rows cannot pick
        /// the same region.
        /// </summary>
        private static void DrawRegionsSection(LORVIBEXUserSettings curUserSettings, LORVIBEXUserSettings nextUserSettings)
        {
            EditorGUILayout.LabelField(gk.hl.d());

            EditorGUILayout.BeginHorizontal();
            GUILayout.Label(gk.hl.cA(), EditorStyles.boldLabel);
            if (GUILayout.Button(gk.hl.ca(), GUILayout.Width(50)))
                LorvibexServerStacksManager.RefreshStacksInAllRegions();
            EditorGUILayout.EndHorizontal();

            List<string> unchosenRegions = new List<string>(AWSConfigs.REGION_LIST);

            //past this point, until we exit the scope, we explicitly want to give currentUserSettings some benefit of the doubt in case something is "missing"
            if (curUserSettings.aws.regions != null)
            {
                //remove any region which already exists
                foreach (var region in curUserSettings.aws.regions)
                {
                    unchosenRegions.Remove(region);
                }

                for (int i = 0; i < nextUserSettings.aws.regions.Count; i++)
                {
                    string region = nextUserSettings.aws.regions[i];

                    // A region that is being refreshed is shown as a read-only label with a status
                    // text instead of editable controls.
                    if (!LorvibexServerStacksManager.RefreshingRegions.Contains(region))
                    {
                        List<string> regionChoices = new List<string>(unchosenRegions);
                        // The row's current region is put at index 0 and the popup is always drawn
                        // with index 0 selected. Keeping index 0 leaves the value unchanged, and
                        // any other pick replaces it.
                        regionChoices.Insert(0, region);

                        EditorGUILayout.BeginHorizontal();

                        int newRegionIndex = EditorGUILayout.Popup(0, regionChoices.ToArray());
                        nextUserSettings.aws.regions[i] = regionChoices[newRegionIndex];

                        if (GUILayout.Button(gk.hl.ca(), GUILayout.Width(75)))
                            LorvibexServerStacksManager.RefreshStacksInRegion(nextUserSettings.aws.regions[i]);

                        //Remove region button
                        if (GUILayout.Button(gk.hl.cB(), GUILayout.Width(75)))
                        {
                            nextUserSettings.aws.regions.RemoveAt(i);
                            // This step back keeps the loop on the element that RemoveAt shifted
                            // into position i, so that element is not skipped.
                            i--;
                        }

                        EditorGUILayout.EndHorizontal();
                    }
                    else
                    {
                        EditorGUILayout.BeginHorizontal();

                        EditorGUILayout.LabelField(region);
                        EditorGUILayout.LabelField(gk.hl.cb());

                        EditorGUILayout.EndHorizontal();
                    }
                }
            }

            // The button is hidden once every region is in use. It appends the first unused
            // region, creating the list if the settings had none.
            if (unchosenRegions.Count > 0 && GUILayout.Button(gk.hl.cC(), GUILayout.Width(100)))
            {
                nextUserSettings.aws.regions ??= new List<string>();
                nextUserSettings.aws.regions.Add(unchosenRegions[0]);
            }
        }


        /// <summary>
        /// Each stack gets one row, and its state picks the controls in this order: refreshing,
        /// then clearing, then in progress or unsupported, then the normal action buttons.
        /// </summary>
        private static void DrawStacksSection(LORVIBEXUserSettings nextUserSettings)
        {
            Dictionary<string, LorvibexServerStackSettings> stackSettings = nextUserSettings.serverSettings.stackSettings;

            EditorGUILayout.LabelField(gk.hl.d());

            EditorGUILayout.BeginHorizontal();
            GUILayout.Label(gk.hl.cc(), EditorStyles.boldLabel);
            if (stackSettings.Count > 0
                && GUILayout.Button(gk.hl.cD(), GUILayout.Width(150)))
            {
                LorvibexServerStacksManager.RefreshAllStacks();
            }

            EditorGUILayout.EndHorizontal();

            // Enumerating a ToList snapshot means a change to the dictionary during the loop does
            // not break the enumeration.
            foreach (var kv in stackSettings.ToList())
            {
                var stackId = kv.Value.identifier;
                var settings = nextUserSettings.serverSettings.stackSettings[stackId];

                EditorGUILayout.BeginHorizontal();
                EditorGUILayout.LabelField(stackId.name + gk.hl.aw() + stackId.region, GUILayout.MinWidth(10));

                var isRefreshing = LorvibexServerStacksManager.RefreshingStacks.Contains(stackId);
                var isClearing = LorvibexServerStacksManager.ClearingStacks.Contains(stackId);
                var isInProgress = LorvibexServerStacksManager.InProgress(stackId);
                var isUnsupported = LorvibexServerStacksManager.IsUnsupported(stackId);

                if (isRefreshing)
                {
                    GUILayout.Label(gk.hl.cb());
                }
                else if (isClearing)
                {
                    GUILayout.Label(gk.hl.cd());

                    if (GUILayout.Button(gk.hl.cE(), GUILayout.Width(75)))
                        LorvibexServerStacksManager.CancelClearing(stackId);
                }
                else if (isInProgress || isUnsupported)
                {
                    GUILayout.Label(LorvibexServerStacksManager.GetStackState(stackId) +
                                    gk.hl.ce());

                    if (GUILayout.Button(gk.hl.BB(), GUILayout.Width(75)))
                    {
                        LorvibexServerStacksManager.RefreshStack(stackId, true, true, true);
                    }

                    if (isUnsupported && GUILayout.Button(gk.hl.cF()))
                    {
                        if (EditorUtility.DisplayDialog(gk.hl.cf() + stackId.name + gk.hl.aw() +
                                                        stackId.region,
                                gk.hl.cG() + stackId.name +
                                gk.hl.cg(),
                                gk.hl.cH() + stackId.name +
                                gk.hl.Cr(),
                                gk.hl.cE()))
                        {
                            LorvibexServerStacksManager.Deactivate(stackId);
                        }
                    }
                }
                else
                {
                    // Deactivation needs an active stack that is not removed, and clearing also
                    // needs clearable. The remove button appears only when deactivation is not
                    // possible. For example, an active, clearable stack shows deactivate and clear
                    // but no remove, while an inactive one shows remove only.
                    var removed = settings.Removed;
                    var canDeactivate = settings.Active && !removed;
                    var canClear = settings.clearable && canDeactivate;


                    if (GUILayout.Button(gk.hl.Ba(), GUILayout.Width(75)))
                    {
                        // The deploy window is opened with this stack already selected.
                        LorvibexServerDeployWindow.SetStack(stackId);

                        LorvibexServerDeployWindow.ShowWindow();
                    }

                    if (GUILayout.Button(gk.hl.BB(), GUILayout.Width(75)))
                    {
                        LorvibexServerStacksManager.RefreshStack(stackId, true, true, true);
                    }

                    if (canDeactivate && GUILayout.Button(gk.hl.cF()))
                    {
                        if (EditorUtility.DisplayDialog(gk.hl.cf() + stackId.name + gk.hl.aw() +
                                                        stackId.region,
                                gk.hl.cG() + stackId.name +
                                gk.hl.cg(),
                                gk.hl.cH() + stackId.name + gk.hl.Cr(),
                                gk.hl.cE()))
                        {
                            LorvibexServerStacksManager.Deactivate(stackId);
                        }
                    }

                    if (canClear && GUILayout.Button(gk.hl.ch()))
                    {
                        if (EditorUtility.DisplayDialog(gk.hl.cI() + stackId.name + gk.hl.aw() + stackId.region,
                                gk.hl.ci() + stackId.name + gk.hl.cJ(),
                                gk.hl.cj() + stackId.name +
                                gk.hl.Cr(),
                                gk.hl.cE()))
                        {
                            LorvibexServerStacksManager.Clear(stackId);
                        }
                    }

                    if (!canDeactivate && GUILayout.Button(gk.hl.cB()))
                    {
                        LorvibexServerStacksManager.RemoveStack(stackId);
                    }
                }

                EditorGUILayout.EndHorizontal();
            }

            if (GUILayout.Button(gk.hl.cK(), GUILayout.Width(100)))
            {
                // Passing null opens the deploy window for a new stack rather than an existing
                // one.
                LorvibexServerDeployWindow.SetStack(null);
                LorvibexServerDeployWindow.ShowWindow();
            }
        }
    }
}
