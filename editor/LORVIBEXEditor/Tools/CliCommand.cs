using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIBEXEditor.Tools
{
    /// <summary>
    /// Runs a command-line tool as the server-objects build runs dotnet: stdout and stderr are redirected and drained
    /// on their own threads, each line is kept and passed to onOutputLine / onErrorLine as it arrives.
    /// </summary>
    public class CliCommand
    {
        public string exe;
        public string args;
        public string workingDirectory;

        public event Action<string> onOutputLine;
        public event Action<string> onErrorLine;

        private readonly object myLock = new object();
        private readonly StringBuilder output = new StringBuilder();
        private readonly StringBuilder error = new StringBuilder();
        private Process process;
        private volatile bool killed;

        public bool Success { get; private set; }

        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        public string Error
        {
            get { lock (error) { return error.ToString(); } }
        }

        /// <summary>
        /// A null working directory runs the tool in the current directory.
        /// </summary>
        public CliCommand(string exe, string args, string workingDirectory)
        {
            this.exe = exe;
            this.args = args;
            this.workingDirectory = workingDirectory;
        }

        /// <summary>
        /// Runs the tool to its end. Success is true when it exited with 0 and was not killed; a tool that cannot be
        /// started fails with the reason in Error.
        /// </summary>
        public Task RunWait()
        {
            return Task.Run(() => Run());
        }

        private void Run()
        {
            var p = new Process
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = exe,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = workingDirectory ?? "",
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };
            Thread consoleOut, errorOut;
            lock (myLock)
            {
                if (killed)
                {
                    Success = false;
                    return;
                }
                try
                {
                    p.Start();
                }
                catch (Exception e)
                {
                    AddLine(error, e.Message, onErrorLine);
                    Success = false;
                    return;
                }
                process = p;
                consoleOut = new Thread(() => ReadLines(p.StandardOutput, output, () => onOutputLine));
                errorOut = new Thread(() => ReadLines(p.StandardError, error, () => onErrorLine));
                consoleOut.Start();
                errorOut.Start();
            }

            p.WaitForExit();
            consoleOut.Join();
            errorOut.Join();

            lock (myLock)
            {
                process = null;
                Success = p.ExitCode == 0 && !killed;
            }
            p.Dispose();
        }

        private static void ReadLines(StreamReader reader, StringBuilder builder, Func<Action<string>> handler)
        {
            using (reader)
            {
                for (;;)
                {
                    string line = reader.ReadLine();
                    if (line == null)
                    {
                        return;
                    }
                    AddLine(builder, line, handler());
                }
            }
        }

        private static void AddLine(StringBuilder builder, string line, Action<string> handler)
        {
            lock (builder)
            {
                builder.AppendLine(line);
            }
            handler?.Invoke(line);
        }

        /// <summary>
        /// Stops the tool if it runs, or keeps it from starting; the command then fails.
        /// </summary>
        public void Kill()
        {
            lock (myLock)
            {
                killed = true;
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// The arguments, to run the same command elsewhere.
        /// </summary>
        public string Export()
        {
            return args;
        }

        public override string ToString()
        {
            return exe + " " + args;
        }
    }
}
