using System;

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
            string path = string.Join(" ", args);
            UnityHost.InvokeMenuItem(path);
            UnityHost.Frame();
            Console.WriteLine($"{path}: done, {UnityHost.ErrorCount} error(s) logged");
            return UnityHost.ErrorCount == 0 ? 0 : 1;
        }
    }
}
