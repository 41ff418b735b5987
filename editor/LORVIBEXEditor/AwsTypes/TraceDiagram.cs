namespace LORVIBEXEditor.AwsTypes
{
    using UnityEditor;
    using UnityEngine;

    /// <summary>
    /// Launches the trace diagram website using the native web browser.
    /// </summary>
    public class TraceDiagram : EditorWindow
    {
        private const string url = "https://trace-diagram.example/extra/trace_diagram_tool/index.html";

        /// <summary>
        /// Launches the trace diagram website using the native web browser.
        /// </summary>
        [MenuItem("LORVIBEX/Trace Diagram Tool")]
        public static void Launch()
        {
            // Opens in the system browser; this window type is never shown itself.
            Application.OpenURL(url);
        }
    }
}
