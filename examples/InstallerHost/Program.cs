using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;

namespace garralor
{
    // Does Windows Installer's part: InstallerHost ACTION [Name=Value ...] sets the
    // properties on the stand-in's install session, makes the folders that Windows
    // and the package give the actions, and runs the custom action ACTION.
    public class InstallerHost
    {
        public static int Main(string[] args)
        {
            // Handle 1 is passed with false, so the session does not take ownership of the handle.
            Session session = Session.FromHandle((IntPtr)1, false);
            for (int i = 1; i < args.Length; i++)
            {
                // Splits at the first '=' only: "IncUwpAppAction=IncUwpApp=1" sets IncUwpAppAction
                // to "IncUwpApp=1". An argument with no '=' gives -1 here, and Substring then
                // throws.
                int equals = args[i].IndexOf('=');
                session[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
            }

            // the package's unpack folder, its install folder and Windows' driver folder
            Directory.CreateDirectory(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "DORVETRO"));
            Directory.CreateDirectory(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DORVETRO"));
            Directory.CreateDirectory(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF"));

            // args[0] must name a static CustomActions method that takes a Session and returns
            // ActionResult. Any other name throws before an action runs.
            var action = (Func<Session, ActionResult>)Delegate.CreateDelegate(typeof(Func<Session, ActionResult>), typeof(CustomActions), args[0]);
            ActionResult result = action(session);
            Console.WriteLine(result);
            // Only Success maps to exit code 0.
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
