/*
 * Swaps in a new Updater.exe from new_updater.exe in the startup folder, optionally after killing
 * a process by id, then optionally launches a program; any failure appears in a message box.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
namespace UpdateUpdater
{
    static class Program
    {
        static void Main(string[] args)
        {
            // With no arguments it exits before touching any files.
            if (args == null || args.Length == 0)
                return;
            try
            {
                int pid;
                // A non-numeric first argument skips the kill step, but the file swap still runs.
                if (int.TryParse(args[0], out pid))
                {
                    // Errors here, such as no process having that id, are swallowed so the swap
                    // still proceeds.
                    try
                    {
                        Process process = Process.GetProcessById(pid);
                        if (process != null)
                        {
                            process.Kill();
                            process.WaitForExit();
                        }
                    }
                    catch { }
                    Thread.Sleep(1000);
                }
                File.WriteAllBytes(Path.Combine(Application.StartupPath, "Updater.exe"), File.ReadAllBytes(Path.Combine(Application.StartupPath, "new_updater.exe")));
                // The source is deleted only after the copy succeeds, because a failed write jumps
                // to the message box.
                File.Delete(Path.Combine(Application.StartupPath, "new_updater.exe"));
                if (args.Length >= 2)
                {
                    string executable = args[1];
                    // Only args[2] is forwarded, so any further arguments are ignored.
                    if (args.Length == 2)
                        Process.Start(executable);
                    else
                        Process.Start(executable, args[2]);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "UpdateUpdater", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
    }
}
