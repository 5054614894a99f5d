using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Brimerel.E1.SingleInstanceMgmt;

namespace Brimerel.E1.TrayApplication.Restart
{
    /// <summary>
    /// The restart helper the tray program starts beside its exe before it ends
    /// (ProxyApplicationContext.SystemFailureWithConnection): waits for that instance to end,
    /// then starts the tray program again with RESTART, and TRACE when it was given TRACE.
    /// </summary>
    public static class Program
    {
        public const string TrayExe = "BrimerelE1TrayApplication.exe";

        static void Main(string[] args)
        {
            // The running instance holds the single-instance lock until it ends.
            while (!SingleInstance.Start())
            {
                Thread.Sleep(500);
            }
            SingleInstance.Stop();

            // The tray program starts this exe as "<folder>\tskrstrt.exe": its folder is taken with
            // either separator read as one.
            string folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location.Replace('\\', Path.DirectorySeparatorChar));
            Process.Start(Path.Combine(folder, TrayExe), RestartArguments(args));
        }

        /// <summary>
        /// The tray program's arguments for a restart: "RESTART", plus "TRACE" when given.
        /// </summary>
        public static string RestartArguments(string[] args)
        {
            return Array.IndexOf(args, "TRACE") >= 0 ? "RESTART TRACE" : "RESTART";
        }
    }
}
