namespace LORVIBEXEditor.Content
{
    using UnityEditor;
    using LORVIBEX.Simulation;

    /// <summary>
    /// Monitors play mode for exit, then shuts down mock cloud instances as appropriate.
    /// </summary>
    [InitializeOnLoad]
    public static class MockCloudManager
    {
        static MockCloudManager()
        {
            // InitializeOnLoad runs this after every domain reload, and each reload subscribes the
            // handler again on fresh static state.
            EditorApplication.playModeStateChanged += OnPlayModeChangeListener;
        }

        private static void OnPlayModeChangeListener(PlayModeStateChange playModeState)
        {
            // Reacts only to leaving play mode, before the editor returns to edit mode.
            if (playModeState == PlayModeStateChange.ExitingPlayMode)
            {
                MockCloud.StopAll();
            }
        }
    }
}
