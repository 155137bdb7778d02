/*
 * Reads the command-line arguments at startup into the shared Global settings. These are the force
 * flag, the run environment and the three patch URLs, each of which keeps its built-in default
 * unless the matching argument is given.
 */
using System.Linq;
using System.Windows;
using Updater.Enums;

namespace Updater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region Events
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            /* Accepte to force start */
            if (e.Args.Contains("-force"))
                Global.Force = true;

            /* Define environment to laod settings */
            if (e.Args.Contains("-env:Development"))
                Global.Env = Env.Development;

            // This is checked after Development, so if both flags are passed, Production wins.
            if (e.Args.Contains("-env:Production"))
                Global.Env = Env.Production;

            Global.HOME_URL = GetArgumentValue(e.Args, "-homeLink:", Global.HOME_URL);
            Global.LAUNCHER_URL = GetArgumentValue(e.Args, "-launcherLink:", Global.LAUNCHER_URL);
            Global.UPDATER_URL = GetArgumentValue(e.Args, "-updaterLink:", Global.UPDATER_URL);
        }
        #endregion

        public string GetArgumentValue(string[] args, string name, string @default)
        {
            foreach (string t in args)
            {
                if (t.StartsWith(name))
                {
                    string[] parameter = t.Split(new char[] { ':' }, 2);
                    if (parameter.Length > 1)
                        return (parameter[1]);
                }
            }
            return (@default);
        }

    }
}
