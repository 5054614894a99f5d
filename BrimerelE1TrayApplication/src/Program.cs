/*
 * Main keeps the tray application to one running instance, optionally opens a trace console,
 * applies the user's start-up settings and runs the tray context until it exits. With a TRACE
 * argument, it allocates a console, redirects Console output to it and logs a welcome line, a
 * restart note and the referenced assembly versions through ConsoleWriter. An exception during
 * start-up or from the message loop is shown in a message box, and the single-instance hold is
 * released afterwards in either case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using Brimerel.E1.SingleInstanceMgmt;


namespace Brimerel.E1.TrayApplication
{
    static class Program
    {
        const int STD_OUTPUT_HANDLE = -11;
        const int MY_CODE_PAGE = 437;

        [DllImport("kernel32.dll",
            EntryPoint = "GetStdHandle",
            SetLastError = true,
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll",
            EntryPoint = "AllocConsole",
            SetLastError = true,
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.StdCall)]
        private static extern int AllocConsole();

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // When SingleInstance.Start returns false, Main returns at once, so no console,
            // settings change or message loop happens and SingleInstance.Stop is not called.
            if (!SingleInstance.Start()) { return; }

            // Both calls must come before any window is created; WinForms rejects
            // SetCompatibleTextRenderingDefault once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                // Stays false unless TRACE is given, and is handed to ProxyApplicationContext
                // below.
                bool trace = false;
                if (args != null)
                {
                    // TRACE is accepted as the only argument or as the second one, so "RESTART
                    // TRACE" both traces and is reported as a restart below.
                    if ((args.Length == 1 && args[0] == "TRACE")
                        || (args.Length == 2 && args[1] == "TRACE"))
                    {
                        trace = true;

                        AllocConsole();
                        IntPtr stdHandle = GetStdHandle(STD_OUTPUT_HANDLE);
                        // The console handle is wrapped so Console output goes to the newly
                        // allocated console, written in code page 437.
                        var safeFileHandle = new SafeFileHandle(stdHandle, true);
                        var fileStream = new FileStream(safeFileHandle, FileAccess.Write);
                        var encoding = Encoding.GetEncoding(MY_CODE_PAGE);
                        var standardOutput = new StreamWriter(fileStream, encoding) { AutoFlush = true };
                        Console.SetOut(standardOutput);
                        // Started after Console.SetOut, so its reader task writes to the new
                        // console.
                        ConsoleWriter.Start();
                        ConsoleWriter.WriteLine("Welcome to " + Properties.Resources.AppName + " Trace!");
                        // Indexing args[0] is fine here because this branch needs one or two
                        // arguments; with TRACE alone, args[0] is TRACE and no restart note is
                        // written.
                        if (args[0] == "RESTART")
                        {
                            ConsoleWriter.WriteLine("Note! Application was restarted by tskrstrt.exe...");
                        }

                        try
                        {
                            // Version can be null, hence the null-conditional; a reflection
                            // failure only skips this listing.
                            var asms = System.Reflection.Assembly.GetExecutingAssembly().GetReferencedAssemblies();
                            foreach (var asm in asms)
                            {
                                ConsoleWriter.WriteLine(asm.Name + ": " + asm.Version?.ToString());
                            }
                        }
                        catch (Exception)
                        {
                            ;
                        }
                    }
                }

                // Runs before the message loop so start-up settings apply on every launch.
                SettingsForm.SwitchToUserStartUpSettings();

                // Blocks until the context ends the message loop; an exception from it reaches the
                // message box below, and Stop still runs after it.
                Application.Run(new ProxyApplicationContext(trace));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Program Terminated Unexpectedly", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // step 3: stop listening
            SingleInstance.Stop();
        }
    }
}
