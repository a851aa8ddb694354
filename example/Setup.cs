// Does the installer host's part: gives the custom action its context, fills
// Context.Parameters from /name=value arguments and runs the phase named by /action=.
using System;
using System.Collections;
using System.Configuration.Install;
using Solredex.CC.Installer;

class Setup
{
    static int Main(string[] args)
    {
        CustomAction action = new CustomAction();
        action.Context = new InstallContext();
        foreach (string arg in args)
        {
            // eq > 1 requires at least one name character between the slash and '=':
            // "/targetdir=/opt/app/" stores key "targetdir" with value "/opt/app/", while "/=x"
            // and "/flag" are skipped. A repeated name overwrites the earlier value.
            int eq = arg.IndexOf('=');
            if (arg.StartsWith("/") && eq > 1)
            {
                action.Context.Parameters[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
            }
        }
        // A missing /action= yields null, which matches no case and falls to the usage branch.
        string phase = action.Context.Parameters["action"];
        try
        {
            switch (phase)
            {
                // Each phase gets a new empty Hashtable as saved state, so nothing carries over
                // from an install run to a later commit run.
                case "install": action.Install(new Hashtable()); break;
                case "commit": action.Commit(new Hashtable()); break;
                case "rollback": action.Rollback(new Hashtable()); break;
                case "uninstall": action.Uninstall(new Hashtable()); break;
                default:
                    Console.Error.WriteLine("usage: Setup /action=install|commit|rollback|uninstall /targetdir=DIR/ /commonfolder=DIR/ /appdocpath=DIR");
                    // Exit codes are 2 for bad usage, 1 for a phase that threw, and 0 for success.
                    return 2;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        Console.WriteLine(phase + " done");
        return 0;
    }
}
