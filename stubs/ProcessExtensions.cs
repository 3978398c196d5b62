// Stand-in for Extensions.ProcessExtensions, an outside class that starts a program in the
// logged-on user's Windows session. Here the user who runs the service is the logged-on user, so
// programs are started as plain child processes, and their standard output is kept for
// Outputreturn.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace Extensions
{
    public static class ProcessExtensions
    {
        private static readonly object gate = new object();
        private static Process lastProcess;
        private static string lastOutput;

        /// <summary>
        /// Stands in for the console session's user token: this process's handle, always there.
        /// </summary>
        public static bool GetSessionUserToken(ref IntPtr phUserToken)
        {
            phUserToken = Process.GetCurrentProcess().Handle;
            return true;
        }

        /// <summary>
        /// Starts appPath with its standard output redirected; false when it can't be started.
        /// </summary>
        public static bool StartProcessAsCurrentUser(string appPath, string cmdLine, string workDir, bool visible)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(appPath, cmdLine ?? "")
            {
                WorkingDirectory = workDir ?? Environment.CurrentDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = !visible,
            };
            Process process;
            lock (gate)
            {
                lastProcess = null;
                lastOutput = null;
                try
                {
                    process = Process.Start(startInfo);
                }
                catch (Win32Exception)
                {
                    return false;
                }
                lastProcess = process;
            }
            new Thread(() =>
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                lock (gate)
                {
                    if (lastProcess == process)
                    {
                        lastOutput = output;
                    }
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// The whole standard output of the program last started, or null until it has ended.
        /// </summary>
        public static string Outputreturn()
        {
            lock (gate)
            {
                return lastOutput;
            }
        }
    }
}
