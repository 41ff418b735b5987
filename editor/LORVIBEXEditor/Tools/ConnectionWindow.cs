/*
 * An editor window lets the user pick a Syncer by name, then calls its non-public
 * DisruptConnection and RestoreConnection methods through reflection to simulate connection
 * trouble and recovery. The chosen syncer is held only weakly, so once it is collected the next
 * repaint shows the picker list again.
 */
namespace LORVIBEXEditor.Tools
{
    using System;
    using System.Reflection;
    using System.Threading.Tasks;
    using LORVIBEX;
    using LORVIBEX.Networking;
    using UnityEditor;
    using UnityEngine;

    /// <summary>
    /// A simple window to display infromation about the current connection status and to
    /// cause problems for testing.
    /// </summary>
    public class ConnectionWindow : EditorWindow
    {
        /// <summary>
        /// Weak so the window does not keep a syncer alive; it stays null until a syncer button is
        /// clicked.
        /// </summary>
        private WeakReference<Syncer> selectedSyncer;
    
        /// <summary>
        /// Shows the connection window.
        /// </summary>
        [MenuItem("LORVIBEX/Connection Window")]
        public static void ShowWindow()
        {
            GetWindow(typeof(ConnectionWindow));
        }

        private void OnGUI()
        {
            Syncer currentSyncer = null;
            // If nothing was picked or the target was collected, currentSyncer stays null and the
            // picker is drawn.
            selectedSyncer?.TryGetTarget(out currentSyncer);
            if (currentSyncer == null)
            {
                EditorGUILayout.LabelField("Pick syncer to disrupt.");
                foreach (var availSyncerName in Syncer.GetAvailableSyncers())
                {
                    if (GUILayout.Button(availSyncerName))
                    {
                        // The name is looked up again on click; if it no longer resolves, nothing
                        // is selected.
                        if (Syncer.TryGetSyncer(availSyncerName, out Syncer selected))
                        {
                            selectedSyncer = new WeakReference<Syncer>(selected);
                        }
                    }
                }
            }
            else
            {
                if (GUILayout.Button("Disrupt Syncer"))
                {
                    Disrupt(currentSyncer, SimulatedDisruption.RECOVERABLE_MESSAGE);
                }
                if (GUILayout.Button("Fix Connection"))
                {
                    RestoreConnection(currentSyncer);
                }
            }
        }

        /// <summary>
        /// Lets a button click start the awaited disruption without blocking OnGUI.
        /// </summary>
        private async void Disrupt(Syncer syncer, SimulatedDisruption disruptionType)
        {
            await DisruptInternal(syncer, disruptionType);
        }

        private async Task DisruptInternal(Syncer syncer, SimulatedDisruption disruptionType)
        {
            // Invoke returns object, so the result is cast to Task to await the disruption
            // finishing.
            await (typeof(Syncer)
                .GetMethod("DisruptConnection", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(syncer, new object[] { disruptionType }) as Task);
        }

        protected void RestoreConnection(Syncer syncer)
        {
            // Invoked synchronously with no arguments; any return value is discarded.
            typeof(Syncer).GetMethod("RestoreConnection", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(syncer, null);
        }
    }
}
