using System;
using System.Linq;
using System.Reflection;

namespace LORVIBEXHost
{
    /// <summary>
    /// Marks a start of the host: `Host.exe NAME ARGS...` calls the method (public static int M(string[] args),
    /// args = the words after NAME; the result is the exit code).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class StartAttribute : Attribute
    {
        public string Name;
        public StartAttribute(string name) { Name = name; }
    }

    /// <summary>
    /// The example's host: does Unity's part (the project's Assets folder, the editor's load-time code, menu items,
    /// frames) and no more. Options before the start: -projectPath DIR (default: the current directory if it holds
    /// Assets/, else the example folder above Host.exe).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int i = 0;
            if (args.Length >= 2 && args[0] == "-projectPath")
            {
                UnityHost.ProjectPath = args[1];
                i = 2;
            }
            var starts = typeof(Program).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Select(m => new { Method = m, Start = m.GetCustomAttribute<StartAttribute>() })
                .Where(s => s.Start != null)
                .OrderBy(s => s.Start.Name, StringComparer.Ordinal)
                .ToList();
            var start = i < args.Length ? starts.FirstOrDefault(s => s.Start.Name == args[i]) : null;
            if (start == null)
            {
                Console.Error.WriteLine("usage: Host.exe [-projectPath DIR] START ARGS...  starts: " +
                                        string.Join(", ", starts.Select(s => s.Start.Name)));
                return 2;
            }
            try
            {
                return (int)start.Method.Invoke(null, new object[] { args.Skip(i + 1).ToArray() });
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
                return 1;
            }
        }
    }
}
