namespace LORVIBEXHost
{
    public static class MenuStart
    {
        /// <summary>
        /// `menu PATH`: opens the project, loads the editor code and clicks the menu item PATH (e.g.
        /// "LORVIBEX/Build Server Objects Core Lib"); exit code 1 if an error was logged.
        /// </summary>
        [Start("menu")]
        public static int Menu(string[] args)
        {
            UnityHost.OpenProject();
            UnityHost.RunInitializeOnLoad();
            UnityHost.Frame();
            UnityHost.InvokeMenuItem(string.Join(" ", args));
            UnityHost.Frame();
            return UnityHost.ErrorCount == 0 ? 0 : 1;
        }
    }
}
