/*
 * Tests the custom actions by running them in-process through Installer.Run, which hands an action
 * name and Name=Value property strings to InstallerHost.Main. After each run the tests check the
 * state the action left: the registry key, the driver store folder, the unpack folder and the
 * DORVETRO event log. An exit code of 0 means the action returned ActionResult.Success. xUnit
 * builds a new instance for each test, so the constructor's Reset gives every test a clean key,
 * store and log.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace garralor
{
    public class CustomActionsTests
    {
        /// <summary>
        /// These are the four INF names the post-install action should publish. Each one is a value
        /// name under Installer.Key, and its data is the name of the published driver file.
        /// </summary>
        static readonly string[] Infs = { "THXRTAPO.inf", "THXRTSCU.inf", "THXRTSVC.inf", "THXRTHSA.inf" };

        public CustomActionsTests()
        {
            Installer.Reset();
        }

        static bool Logged(string message)
        {
            return Installer.Entries().Any(e => e.Message == message);
        }

        [Fact]
        public void PreInstallAndPostUninstallSucceed()
        {
            Assert.Equal(0, Installer.Run("PreInstallAction"));
            Assert.Equal(0, Installer.Run("PostUninstallAction"));
        }

        [Fact]
        public void PostInstallActionInstallsDriversAndApp()
        {
            // InstallerHost splits each argument at its first '='. So
            // "IncUwpAppAction=IncUwpApp=1" sets the property IncUwpAppAction to "IncUwpApp=1".
            Assert.Equal(0, Installer.Run("PostInstallAction", "IncUwpAppAction=IncUwpApp=1", "IncUwpAppShortcutAction=IncUwpAppShortcut=1"));

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Installer.Key))
            {
                string[] published = Infs.Select(inf => (string)key.GetValue(inf)).ToArray();
                // Four distinct names mean each INF got its own published file, and the next line
                // checks that every one of them exists in Store.
                Assert.Equal(4, published.Distinct().Count());
                Assert.All(published, name => Assert.True(File.Exists(Path.Combine(Installer.Store, name))));
                Assert.Equal(typeof(CustomActions).Assembly.CodeBase, key.GetValue("Installer"));
            }
            // The unpack folder must be gone once the install finishes.
            Assert.False(Directory.Exists(Installer.UnpackFolder));
            Assert.True(Logged("PostInstallAction: Install UWP app, shortcut:True"));

            Installer.Reset();
            // With IncUwpApp=0 and the shortcut still set to 1, the app step must log nothing.
            Assert.Equal(0, Installer.Run("PostInstallAction", "IncUwpAppAction=IncUwpApp=0", "IncUwpAppShortcutAction=IncUwpAppShortcut=1"));
            Assert.DoesNotContain(Installer.Entries(), e => e.Message.Contains("Install UWP app"));

            // unset properties read as "": no app, and the action still finishes
            Installer.Reset();
            // The '=' is the last character, so Substring(equals + 1) yields "" for both
            // properties.
            Assert.Equal(0, Installer.Run("PostInstallAction", "IncUwpAppAction=", "IncUwpAppShortcutAction="));
            Assert.False(Directory.Exists(Installer.UnpackFolder));
            Assert.DoesNotContain(Installer.Entries(), e => e.Message.Contains("Install UWP app"));
        }

        [Fact]
        public void PreUninstallActionRemovesInstalledDrivers()
        {
            // Installs first with both flags at 0, so the uninstall has registry values and
            // published files to remove. This run's result is not asserted.
            Installer.Run("PostInstallAction", "IncUwpAppAction=IncUwpApp=0", "IncUwpAppShortcutAction=IncUwpAppShortcut=0");

            Assert.Equal(0, Installer.Run("PreUninstallAction"));

            Assert.Empty(Directory.GetFiles(Installer.Store));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Installer.Key))
                Assert.Empty(key.GetValueNames().Intersect(Infs));
        }

        [Fact]
        public void PreUninstallActionSkipsBadValuesAndMissingKey()
        {
            // CreateSubKey is needed because Reset deleted the whole tree.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Installer.Key))
                key.SetValue("THXRTAPO.inf", "oem0.inf /delete-driver oem1.inf");

            Assert.Equal(0, Installer.Run("PreUninstallAction"));

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Installer.Key))
                Assert.Equal("oem0.inf /delete-driver oem1.inf", key.GetValue("THXRTAPO.inf"));
            Assert.True(Logged("PreUninstallAction: THXRTAPO.inf value is not a valid driver name"));

            Installer.Reset();
            // After Reset the key no longer exists. The action must still succeed and log that the
            // key was not found.
            Assert.Equal(0, Installer.Run("PreUninstallAction"));
            Assert.True(Logged(@"PreUninstallAction: key Software\DORVETRO\DORVETROSpatialAudio not found"));
            // The uninstall script must still run, and its output must be logged, even without the
            // key.
            Assert.Contains(Installer.Entries(), e => e.Message.StartsWith("PreUninstallAction: stdout:") && e.Message.EndsWith("UwpUninstall.ps1"));
        }

        [Fact]
        public void ExecProcessLogsProgramOutput()
        {
            // The expected entry below carries the "PreInstallAction:" prefix, the same as the
            // action run here.
            Installer.Run("PreInstallAction");
            string folder = Directory.CreateDirectory(Path.Combine(Installer.Root, "exec")).FullName;

            // Uses handle 1, as InstallerHost does. pwd prints its working directory, so the
            // logged output equals the folder passed as the last argument.
            CustomActions.ExecProcess(Session.FromHandle((IntPtr)1, false), "pwd", "", folder);

            Assert.True(Logged("PreInstallAction: stdout: " + folder));
        }
    }
}
