/*
 * Runs the Windows Installer custom actions that install and remove audio driver packages and an
 * optional UWP app. PostInstallAction runs pnputil and PowerShell scripts from a temp working
 * folder, then deletes that folder. While pnputil runs, OutputDataReceived reads its output and
 * stores each INF's published name as a value under an HKLM key, and PreUninstallAction later
 * reads those values to delete the drivers. Each entry point sets the static _session and _action
 * before any process is started, because the output handlers have no other access to them.
 * ExecProcess resets infName for every process it starts.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace garralor
{
    public class CustomActions
    {
        // Globals
        static Session _session;
        /// <summary>
        /// Name of the entry point currently running; OutputDataReceived only parses output when
        /// this is "PostInstallAction", and every log line is prefixed with it.
        /// </summary>
        static string _action;
        /// <summary>
        /// Holds the INF file name taken from the latest "Adding driver package:" line; ExecProcess
        /// resets it to "inf" before each process starts.
        /// </summary>
        public static string infName;


        /// <summary>
        /// Writes a message to the installer log and to the event log
        /// </summary>
        private static void LogWrite(Session session, string message, EventLogEntryType type = EventLogEntryType.Information)
        {
            // Goes to the MSI log first, so the message is recorded even if writing to the event
            // log throws.
            session.Log(message);
            // EventLogger.WriteEntry prefixes this source name and writes the entry to the
            // product's own event log, creating the source if needed.
            EventLogger.WriteEntry("THXAPOINST", message, type);
        }

        /// <summary>
        /// Handles object output from Execute()
        /// </summary>
        private static void OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Every redirected line is logged, including the null Data that marks the end of the
            // stream.
            LogWrite(_session, _action + ": stdout: " + e.Data, EventLogEntryType.Information);

            try
            {
                // Only the install path parses output; during other actions the output is only
                // logged.
                if (_action == "PostInstallAction")
                {
                    // The "Published Name:" line must come after "Adding driver package:" in the
                    // same process, so the value is stored under the right INF name.
                    if (e.Data != null && e.Data.StartsWith("Adding driver package:"))
                    {
                        // "Adding driver package: THXRTAPO.inf "
                        //
                        string[] tokens = e.Data.Split(':');
                        // "Adding driver package: THXRTAPO.inf " splits on ':' into two parts, and
                        // tokens[1].Trim() gives "THXRTAPO.inf".
                        infName = tokens[1].Trim();
                    }
                    else if (e.Data != null && e.Data.StartsWith("Published Name:"))
                    {
                        // "Published Name: oem0.inf
                        //
                        string[] tokens = e.Data.Split(':');
                        // "Published Name: oem0.inf" gives "oem0.inf", the name pnputil uses for
                        // the copy of the driver it stores.
                        string publishedName = tokens[1].Trim();

                        // create value in registry
                        Microsoft.Win32.RegistryKey key;

                        // The key is opened writable and created if it does not exist yet, so the
                        // first driver recorded sets up the key.
                        key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\DORVETRO\DORVETROSpatialAudio", true);
                        if (key == null)
                            key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\DORVETRO\DORVETROSpatialAudio", true);

                        // Example: after the two lines above, the value THXRTAPO.inf = oem0.inf is
                        // written. If no "Adding" line came first in this process, the value name
                        // stays "inf".
                        key.SetValue(infName, publishedName);

                        key.Close();

                        CustomActions.LogWrite(_session, $"{_action}: Created reg key HKLM:\\Software\\DORVETRO\\DORVETROSpatialAudio\\{infName} = {publishedName}", EventLogEntryType.Information);
                    }
                }
                else if (_action == "PreUninstallAction")
                {
                    // not currently used
                }

            }
            catch(Exception ex)
            {
                // Registry errors are only logged, so the handler keeps receiving the rest of the
                // output.
                LogWrite(_session, $"{_action}: Exception:{ex.Message}\n{ex.StackTrace}", EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Handles error output from Execute()
        /// </summary>
        private static void ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Standard error is only logged, never parsed.
            CustomActions.LogWrite(_session, $"{_action}: stderr: {e.Data}", EventLogEntryType.Information);
        }



        #region Install CAs
        //
        // Called when 'Install'
        //
        [CustomAction]
        public static ActionResult PreInstallAction(Session session)
        {
            // Static state is set even though no process runs here, so later log prefixes match
            // this action.
            _action = "PreInstallAction";
            _session = session;

            session.Log("PreInstallAction: Start");
            
            // Nothing is checked here, so the result is always Success.
            return ActionResult.Success;
        }

        //
        // Called after Installer exits
        //
        [CustomAction]
        public static ActionResult PostInstallAction(Session session)
        {
            // Must be set before installDriver, whose pnputil output is parsed only when _action
            // equals "PostInstallAction".
            _action = "PostInstallAction";
            _session = session;

            // The driver step runs first and is unconditional; the UWP flags below only control
            // the app step.
            LogWrite(session, "PostInstallAction: Start", EventLogEntryType.Information);

            // always install driver
            installDriver();


            // should we install UWP
            bool incUwpApp = false;
            // Both flags stay false when their property is missing or malformed.
            bool incUwpAppShortcut = false;

            //=== Include UwpApp? ===
            //
            // property = IncUwpApp
            // IncUwpAppAction = IncUwpApp=1/0
            //
            string incUwpAppVar = session["IncUwpAppAction"];
            // The property has the form "IncUwpApp=1". It splits on '=' into ["IncUwpApp","1"],
            // which sets the flag; "IncUwpApp=0", or text with no '=', leaves it false.
            LogWrite(session, $"incUwpApp: {incUwpAppVar}", EventLogEntryType.Information);

            // if we know that UwpApp is to be installed, check for the bundle shortcut option
            // and for the desktop shortcut option.
            if (incUwpAppVar != null)
            {
                string[] tokens = incUwpAppVar.Split('=');
                // Only the exact text "1" after the first '=' counts; "true" or " 1" do not.
                if(tokens.Length > 1 && tokens[1] == "1") incUwpApp = true;
            }

            //=== Include Bundle Shortcut ===
            //
            // property = IncUwpAppShortcut
            // IncUwpAppShortcutAction = IncUwpAppShortcut=1/0
            //
            // if user didn't check the "include bundle shortcut" checkbox during HsaUI installation
            // then our custom action will have the value of zero (no shortcut wanted).
            // If the user did check the shortcut bundle checkbox and also did not deselect the "Include Bundle" box
            // then the value will be 1 (shortcut wanted).
            //
            string incUwpAppShortcutVar = session["IncUwpAppShortcutAction"];
            // Parsed the same way as IncUwpAppAction above.
            LogWrite(session, $"incUwpAppShortcut: {incUwpAppShortcutVar}", EventLogEntryType.Information);
            if (incUwpAppShortcutVar != null)
            {
                string[] tokens = incUwpAppShortcutVar.Split('=');
                // The shortcut flag is only used when the app itself is installed.
                if (tokens.Length > 1 && tokens[1] == "1") incUwpAppShortcut = true;
            }

            if (incUwpApp)
            {
                // Without this call no shortcut is made, whatever the shortcut flag says.
                installUwpApp(incUwpAppShortcut);
            }

            // add registry value
            Microsoft.Win32.RegistryKey key;

            // The same key that OutputDataReceived writes driver names to.
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\DORVETRO\DORVETROSpatialAudio", true);
            if (key == null)
                key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\DORVETRO\DORVETROSpatialAudio", true);

            // set with MSI location
            string msiLocation = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;

            // CodeBase gives the location of the executing custom-action assembly as a file URI
            // string, not a plain path.
            key.SetValue("Installer", msiLocation);
            // The temp folder holds the scripts and INF files used above, so it is deleted only
            // after every step has run.
            removeTempFiles(session);

            return ActionResult.Success;
        }

        private static void installDriver()
        {
            // Each step below runs in the temp working folder, and ExecProcess waits for each
            // process to exit before the next starts.
            LogWrite(_session, _action + ": Install driver", EventLogEntryType.Information);

            // Resolves to the DORVETRO subfolder of Temp under the user's local application data
            // folder; the INF files and scripts must already be there.
            string workingDir = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "DORVETRO");

            // make sure the devices are removed
            CustomActions.ExecProcess(_session, "powershell.exe", @"-ExecutionPolicy ByPass -File .\Devcon.ps1 -Remove", workingDir);
            // A fixed two-second pause follows each step, on top of waiting for the process to
            // exit.
            System.Threading.Thread.Sleep(2000);

            // install drivers
            CustomActions.ExecProcess(_session, "pnputil.exe", @"/add-driver THXRTAPO.inf /install", workingDir);
            System.Threading.Thread.Sleep(2000);
            CustomActions.ExecProcess(_session, "pnputil.exe", @"/add-driver THXRTSCU.inf /install", workingDir);
            System.Threading.Thread.Sleep(2000);
            CustomActions.ExecProcess(_session, "pnputil.exe", @"/add-driver THXRTSVC.inf /install", workingDir);
            System.Threading.Thread.Sleep(2000);
            CustomActions.ExecProcess(_session, "pnputil.exe", @"/add-driver THXRTHSA.inf /install", workingDir);
            System.Threading.Thread.Sleep(2000);

            // The device rescan runs only after all four packages have been added.
            CustomActions.ExecProcess(_session, "powershell.exe", @"-ExecutionPolicy ByPass -File .\Devcon.ps1 -Rescan", workingDir);
            System.Threading.Thread.Sleep(2000);

            // This last step has no pause after it.
            CustomActions.ExecProcess(_session, "powershell.exe", @"-ExecutionPolicy ByPass -File .\RtkAudioSvc.ps1", workingDir);
        }

        private static void installUwpApp(bool incShortcut)
        {
            // incShortcut is logged here, but it is not used by the commands below.
            CustomActions.LogWrite(_session, $"{_action}: Install UWP app, shortcut:{incShortcut}", EventLogEntryType.Information);

            string workingDir = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "DORVETRO");

            LogWrite(_session, "Extract uwpapp.zip", EventLogEntryType.Information);
            // Extracts uwpapp.zip into the working folder itself; -Force overwrites any files
            // already there.
            CustomActions.ExecProcess(_session, "powershell.exe", @"-ExecutionPolicy ByPass -Command ""Expand-Archive -Path .\uwpapp.zip -Destination . -Force """, workingDir);
            LogWrite(_session, "Exec installer", EventLogEntryType.Information);

            // The installer script runs from the extracted contents, so it must follow the
            // extraction.
            CustomActions.ExecProcess(_session, "powershell.exe", @"-ExecutionPolicy ByPass -File .\AppxInstaller.ps1", workingDir);
        }

        private static void removeTempFiles(Session session)
        {
            // The same folder that installDriver and installUwpApp use.
            string workingDir = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "DORVETRO");

            LogWrite(session, "PostInstallAction: Deleting " + workingDir, EventLogEntryType.Information);

            // remove temp files
            try
            {
                // Deletes recursively; if this fails, the failure is only logged and the install
                // still succeeds.
                Directory.Delete(workingDir, true);
            }
            catch (Exception ex)
            {
                LogWrite(session, $"PostInstallAction: Exception:{ex.Message}\n{ex.StackTrace}", EventLogEntryType.Information);
            }
        }
        #endregion


        #region Uninstall CAs
        //
        // Called from WIX on uninstall.
        //
        [CustomAction]
        public static ActionResult PreUninstallAction(Session session)
        {
            // Set before ExecProcess, so the output handlers log under this action.
            _action = "PreUninstallAction";
            _session = session;

            LogWrite(_session, "PreUninstallAction: Start", EventLogEntryType.Information);


            // Vendor documentation says to uninstall in the following order:
            //
            // 1. THXRTAPO
            // 2. THXRTSVC
            // 3. THXRTHSA
            // 4. THXRTSCU

            try
            {
                // The key PostInstallAction filled with INF-to-published-name values.
                string regLocation = @"Software\DORVETRO\DORVETROSpatialAudio";
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regLocation, true);

                if (key != null)
                {
                    // The packages are removed in the order listed in the comment above, not the
                    // order they were installed.
                    uninstallInf(key, "THXRTAPO.inf");
                    uninstallInf(key, "THXRTSVC.inf");
                    uninstallInf(key, "THXRTHSA.inf");
                    uninstallInf(key, "THXRTSCU.inf");

                    // Closed only on this path; the key is not opened when it is missing.
                    key.Close();
                }
                else
                {
                    // With no key, no drivers are removed, but the UWP uninstall below still runs.
                    CustomActions.LogWrite(_session, $"{_action}: key {regLocation} not found", EventLogEntryType.Information);
                }

                LogWrite(_session, "Exec UWP uninstaller", EventLogEntryType.Information);
                //
                // execute UwpUninstall.ps1
                //
                string workingDir = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DORVETRO");
                // Runs from the DORVETRO folder under Program Files, not the temp folder used
                // during install.
                CustomActions.ExecProcess(_session, "powershell.exe", @"-ExecutionPolicy ByPass -File .\UwpUninstall.ps1", workingDir);
                
            }
            catch(Exception ex)
            {
                // Any exception, including one from the registry, is logged, and the action still
                // returns Success.
                CustomActions.LogWrite(_session, $"{_action}: Exception:{ex.Message}\n{ex.StackTrace}", EventLogEntryType.Information);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Looks up the published name stored for one INF, removes that driver with pnputil, and
        /// then deletes the registry value.
        /// </summary>
        private static void uninstallInf(Microsoft.Win32.RegistryKey key, string inf)
        {
            string publishedName = null;

            // check for the value
            if (key.GetValueNames().SingleOrDefault(x => x == inf) != null)
            {
                // The value is read as a string; if it is another type, the cast throws, and
                // PreUninstallAction catches it.
                publishedName = (string)key.GetValue(inf);
                CustomActions.LogWrite(_session, $"{_action}: found {inf} value: {publishedName}", EventLogEntryType.Information);

                // only accept plain inf file names before passing them to pnputil
                if (publishedName != null && !Regex.IsMatch(publishedName, @"^[A-Za-z0-9_.\-]+$"))
                {
                    // A rejected value leaves the driver installed and the registry value in
                    // place.
                    CustomActions.LogWrite(_session, $"{_action}: {inf} value is not a valid driver name", EventLogEntryType.Warning);
                    publishedName = null;
                }
            }
            else
            {
                CustomActions.LogWrite(_session, $"{_action}: {inf} value not found", EventLogEntryType.Information);
            }


            // The driver is removed only when a value was found and it passed the name check.
            if (publishedName != null)
            {
                CustomActions.LogWrite(_session, $"{_action}: Remove driver {publishedName}", EventLogEntryType.Information);

                // The Windows INF folder, where the published copies such as oem0.inf are kept.
                string workingDir = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
                // Example: a stored oem0.inf gives the arguments "/delete-driver oem0.inf
                // /uninstall /force".
                CustomActions.ExecProcess(_session, "pnputil.exe", "/delete-driver " + publishedName + " /uninstall /force", workingDir);

                // after we are done with it, remove the reg value
                key.DeleteValue(inf);
                // This is logged after the value is deleted, so a failed delete throws before this
                // entry is written.
                CustomActions.LogWrite(_session, $"{_action}: Deleted reg key HKLM:\\Software\\DORVETRO\\DORVETROSpatialAudio\\{inf} = {publishedName}", EventLogEntryType.Information);
            }
        }

        //
        // Called from WIX on uninstall.
        //
        [CustomAction]
        public static ActionResult PostUninstallAction(Session session)
        {
            _action = "PostUninstallAction";
            _session = session;

            // Only logs and returns Success.
            session.Log("PostUnstallAction: Start");
            
            return ActionResult.Success;
        }

        #endregion

        public static void ExecProcess(Session session, string exePath, string exeArgs, string workingDir)
        {
            // Logs using the static _session, so one of the entry points must have set it first.
            CustomActions.LogWrite(_session, $"{_action}: ExecProcess exePath:{exePath} exeArgs:{exeArgs} workingDir:{workingDir}", EventLogEntryType.Information);

            // pnputil.exe output default to "inf" prefix
            infName = "inf";

            // Disposing the process after the wait frees its handles; the output handlers have
            // finished by then.
            using (var proc = new Process())
            {
                // Shell execution must be off for the streams to be redirected.
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.FileName = exePath;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.Arguments = exeArgs;
                proc.StartInfo.WorkingDirectory = workingDir;

                // redirect stdout and stderr
                proc.StartInfo.RedirectStandardOutput = true;
                // Both streams are read, so a full stderr buffer cannot block the child process.
                proc.StartInfo.RedirectStandardError = true;

                // enable raising events
                proc.EnableRaisingEvents = true;
                // The handlers are static and run on thread-pool threads; they read the shared
                // _action, _session and infName.
                proc.OutputDataReceived += OutputDataReceived;
                proc.ErrorDataReceived += ErrorDataReceived;

                // begin process
                proc.Start();

                // start asynchronous reading before waiting for exit
                proc.BeginOutputReadLine();
                // Reading must start after Start(), and both streams must be read, before waiting
                // for exit.
                proc.BeginErrorReadLine();

                // With no timeout, this also waits for the asynchronous output handlers to finish,
                // so all registry writes are done before the method returns.
                proc.WaitForExit();
            }
        }
    }
}
