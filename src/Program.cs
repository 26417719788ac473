/*
 * Starts the Windows Forms application as a single instance per install directory. Main takes a
 * named mutex built from the base directory and runs MainForm only when this process created that
 * mutex. Any later launch from the same folder calls AppActivate instead, which finds the earlier
 * process's main window, restores it if it is minimized, and brings it to the front.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Alledor
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // One instance per install directory: the mutex name comes from a hash of the base
            // directory that every process computes alike, so copies started from other folders
            // run side by side.
            string mutexName = AppDomain.CurrentDomain.BaseDirectory.Aggregate(0, (hash, c) => hash * 31 + c).ToString("x");

            bool mutexIsNewlyCreated;
            // Owning the mutex from creation means the flag decides everything. For a base
            // directory of "ab" the hash is 0*31+97=97, then 97*31+98=3105, which gives the name
            // "c21". Longer paths wrap around in unchecked int arithmetic.
            using (var mutex = new Mutex(true, mutexName, out mutexIsNewlyCreated))
            {
                if (!mutexIsNewlyCreated)
                {
                    AppActivate();
                }
                else
                {
                    try
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new MainForm());
                    }
                    finally
                    {
                        // Only this branch owns the mutex, so it is released here, once the
                        // message loop has ended or thrown.
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        private static void AppActivate()
        {
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                var processes = Process.GetProcessesByName(currentProcess.ProcessName);
                string processDirectory = Path.GetDirectoryName(currentProcess.MainModule.FileName);

                // Candidates must have a main window, be another process, and run from the same
                // folder as this executable.
                var mainProcess = processes.FirstOrDefault(process =>
                    process.MainWindowHandle != IntPtr.Zero &&
                    process.Id != currentProcess.Id &&
                    Path.GetDirectoryName(process.MainModule.FileName) == processDirectory);
                // The first instance may have no window yet, or a hidden one.
                if (mainProcess == null)
                {
                    return;
                }

                // HandleRef keeps the Process object reachable while the native calls use its
                // window handle.
                var hWnd = new HandleRef(mainProcess, mainProcess.MainWindowHandle);

                // A minimized window is restored first, so that activating it also makes it
                // visible.
                if (NativeMethods.IsIconic(hWnd))
                {
                    NativeMethods.ShowWindowAsync(hWnd, NativeMethods.SW_RESTORE);
                }

                NativeMethods.SetForegroundWindow(hWnd);
            }
        }
    }
}
