/*
 * Checks whether the process is an administrator and whether admin mode is marked as installed in
 * HKLM. It runs, creates, changes and deletes the two scheduled tasks through schtasks.exe. Run is
 * the shared helper: it launches a system tool hidden, collects its output and enforces a
 * 20-second limit, and the task methods build their commands on it. TaskXml produces the task
 * definition that CreateTask writes to a temporary file and registers. RestartAsAdmin is the
 * separate, prompting path through the runas verb.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace EdgeLink {
    // Running "as admin" without UAC prompts. Windows can only show the secure
    // desktop / full token to an elevated process, so admin mode is a task with
    // Highest Run Level instead:
    // EdgeLink\Open         - launched by the app GUI (a plain schtasks call runs
    //                         elevated with no prompt).
    // EdgeLink\Autostart    - the same app launched at logon, admin, no prompt.
    // "AdminMode" in HKLM marks that admin mode is installed.
    internal static class Elevation {
        public const string TaskOpen = @"EdgeLink\Open";
        public const string TaskAuto = @"EdgeLink\Autostart";
        public const string RegKey = @"SOFTWARE\EdgeLink";

        public static bool IsAdmin {
            get {
                // Any failure reading the token counts as not admin.
                try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
                catch { return false; }
            }
        }

        public static bool AdminModeInstalled {
            get {
                try {
                    // AdminMode must hold the value 1; a missing key or value reads as not
                    // installed.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RegKey))
                        return k != null && Convert.ToInt32(k.GetValue("AdminMode", 0)) == 1;
                } catch { return false; }
            }
        }

        public static int Run(string exe, string args, out string output) {
            // A bare name like schtasks.exe is resolved to the system directory, so the system
            // copy runs rather than whatever the search path finds first.
            if (exe.IndexOf('\\') < 0 && exe.IndexOf('/') < 0)
                exe = Path.Combine(Environment.SystemDirectory, exe);
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi)) {
                StringBuilder sb = new StringBuilder();
                // Standard output and error share one handler and one buffer, so their lines may
                // interleave. The lock is needed because the two streams raise events on different
                // threads.
                DataReceivedEventHandler h = delegate (object s, DataReceivedEventArgs e) {
                    if (e.Data != null) lock (sb) sb.AppendLine(e.Data);
                };
                p.OutputDataReceived += h;
                p.ErrorDataReceived += h;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Never let a child outlive the app: on timeout we kill it.
                bool exited = p.WaitForExit(20000);
                if (!exited) { try { p.Kill(); } catch { } }
                else p.WaitForExit();          // flush async readers
                lock (sb) output = sb.ToString();
                // -1 marks a timeout; output then holds only what was read before the kill.
                return exited ? p.ExitCode : -1;
            }
        }

        public static bool LaunchViaTask() {
            try {
                string o;
                // True only when schtasks exits with 0; an exception, such as a failed start, also
                // gives false.
                return Run("schtasks.exe", "/run /tn \"" + TaskOpen + "\"", out o) == 0;
            } catch { return false; }
        }

        public static void SetAutostartTask(bool on) {
            try {
                string o;
                // The exit code and output are discarded; the caller learns nothing of the result.
                Run("schtasks.exe", "/change /tn \"" + TaskAuto + "\" " + (on ? "/enable" : "/disable"), out o);
            } catch { }
        }

        public static bool RestartAsAdmin(string args) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, args);
                // Shell execute with runas shows the UAC prompt, and declining it throws, which
                // returns false. True means only that the new process started; this one keeps
                // running.
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                Process.Start(psi);
                return true;
            } catch { return false; }
        }

        public static string TaskXml(string exePath, string arguments, bool logonTrigger, bool enabled) {
            // The user name and paths are XML-escaped because they are inserted as element text.
            string user = SecurityElement.Escape(WindowsIdentity.GetCurrent().Name);
            StringBuilder sb = new StringBuilder();
            // The UTF-16 declaration matches the Encoding.Unicode that CreateTask writes the file
            // in.
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-16""?>");
            sb.AppendLine(@"<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">");
            sb.AppendLine(@"  <RegistrationInfo><Description>EdgeLink - share one mouse and keyboard between PCs</Description></RegistrationInfo>");
            // Use logonTrigger for the autostart task; without it the task has no triggers and
            // runs only when started on demand.
            if (logonTrigger)
                sb.AppendLine(@"  <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>" + user + @"</UserId></LogonTrigger></Triggers>");
            else
                sb.AppendLine(@"  <Triggers/>");
            sb.AppendLine(@"  <Principals><Principal id=""Author""><UserId>" + user + @"</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>");
            sb.AppendLine(@"  <Settings>");
            // IgnoreNew makes a start do nothing while an instance is running; PT0S below removes
            // the run-time limit.
            sb.AppendLine(@"    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>");
            sb.AppendLine(@"    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>");
            sb.AppendLine(@"    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>");
            sb.AppendLine(@"    <AllowHardTerminate>true</AllowHardTerminate>");
            sb.AppendLine(@"    <StartWhenAvailable>false</StartWhenAvailable>");
            sb.AppendLine(@"    <AllowStartOnDemand>true</AllowStartOnDemand>");
            // Sets only the initial state; SetAutostartTask toggles it later.
            sb.AppendLine(@"    <Enabled>" + (enabled ? "true" : "false") + @"</Enabled>");
            sb.AppendLine(@"    <Hidden>false</Hidden>");
            sb.AppendLine(@"    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>");
            sb.AppendLine(@"    <Priority>4</Priority>");
            sb.AppendLine(@"  </Settings>");
            sb.AppendLine(@"  <Actions Context=""Author""><Exec><Command>" + SecurityElement.Escape(exePath) + @"</Command>" +
                (string.IsNullOrEmpty(arguments) ? "" : "<Arguments>" + SecurityElement.Escape(arguments) + "</Arguments>") + @"</Exec></Actions>");
            sb.AppendLine(@"</Task>");
            return sb.ToString();
        }

        public static bool CreateTask(string name, string xml) {
            // A GUID in the file name keeps concurrent calls apart. The finally deletes the file
            // even when Run throws, and Run's exceptions still reach the caller.
            string tmp = Path.Combine(Path.GetTempPath(), "edgelink-task-" + Guid.NewGuid().ToString("N") + ".xml");
            try {
                File.WriteAllText(tmp, xml, Encoding.Unicode);
                string o;
                // /f replaces an existing task of the same name.
                int rc = Run("schtasks.exe", "/create /f /tn \"" + StripQuotes(name) + "\" /xml \"" + tmp + "\"", out o);
                return rc == 0;
            } finally { try { File.Delete(tmp); } catch { } }
        }

        public static void DeleteTask(string name) {
            // Errors are swallowed, so a missing task raises nothing.
            try { string o; Run("schtasks.exe", "/delete /f /tn \"" + StripQuotes(name) + "\"", out o); }
            catch { }
        }

        // A task name goes inside one quoted argument; quotes would break out of it.
        private static string StripQuotes(string s) {
            // Null becomes an empty name.
            return (s ?? "").Replace("\"", "");
        }
    }
}
