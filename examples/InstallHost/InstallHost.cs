// The install host's part, as InstallUtil or an MSI custom action does it: creates SetupInstaller, sets
// its Context from "name=value" arguments and runs the install steps, or with /u the uninstall steps.
// Mono's installutil never sets Context, so the installer's parameters would not arrive through it.
using System;
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using CALTETIASecServiceInstaller;

internal static class InstallHost
{
    [STAThread]
    private static void Main(string[] args)
    {
        var installer = new SetupInstaller { Context = new InstallContext(null, args.Where(arg => arg != "/u").ToArray()) };
        var state = new Hashtable();
        if (args.Contains("/u"))
        {
            Step(installer, "OnBeforeUninstall", state);
            installer.Uninstall(state);
            Step(installer, "OnAfterUninstall", state);
        }
        else
        {
            Step(installer, "OnBeforeInstall", state);
            installer.Install(state);
            Step(installer, "OnAfterInstall", state);
            installer.Commit(state);
        }
    }

    // The steps are protected, so they are called through reflection, as Mono's installutil does.
    private static void Step(Installer installer, string name, IDictionary state)
    {
        typeof(Installer).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
    }
}
