/*
 * Holds process-wide settings shared by startup, the main window and the download manager, and
 * provides the entry point. Main installs an assembly resolver before running the WPF App, so that
 * referenced libraries can be loaded from DLLs embedded as manifest resources. App startup then
 * overwrites the Global defaults from the command line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Updater.Enums;

namespace Updater
{
    /// <summary>
    /// Global variables accessible from anywhere and initialized directly at startup.
    /// </summary>
    public static class Global
    {
        /* Application related */
        public static String AppName = System.IO.Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
        /// <summary>
        /// This is the working directory when first read, not necessarily the executable's folder.
        /// Files are checked and installed relative to it.
        /// </summary>
        public static String Path = Directory.GetCurrentDirectory();

        /* Patch links */
        public static string HOME_URL = "http://patch.example/GameLauncher/?t=" + DateTime.Now.Ticks.ToString();
        public static string LAUNCHER_URL = "http://patch.example/ProcUpdate/launcher.json";
        public static string UPDATER_URL = "http://patch.example/ProcUpdate/updater.json";

        /* Other stuff */
        public static string Url;

        /* Settings */
        public static String GetEnvironnement()
        {
            // Returns the enum name, for example "Production", which is used to build "-env:"
            // arguments.
            return Enum.GetName(typeof(Env), Env);
        }
        public static Env Env = Env.Default;
        public static Boolean Force = false;
    }

    public class Program
    {
        [STAThread]
        public static void Main()
        {
            // The resolver must be attached before App starts, so that the first request for an
            // embedded library can be answered.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            App.Main(); // Call the original main
        }

        /// <summary>
        /// Turns a full assembly name such as "Newtonsoft.Json, Version=…" into
        /// "Newtonsoft.Json.dll" and loads the first manifest resource whose name ends with it.
        /// Returning null lets loading fail normally.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);

            var dllName = assemblyName.Name + ".dll";

            var resources = executingAssembly.GetManifestResourceNames();
            var resourceName = resources.Where(s => s.EndsWith(dllName));
            if (resourceName.Any())
            {
                var name = resourceName.First();
                using (var stream = executingAssembly.GetManifestResourceStream(name))
                {
                    if (stream == null) return null;
                    var block = new byte[stream.Length];

                    try
                    {
                        stream.Read(block, 0, block.Length);
                        return Assembly.Load(block);
                    }
                    catch (IOException)
                    {
                        // A read failure or a resource that is not a valid assembly also returns
                        // null.
                        return null;
                    }
                    catch (BadImageFormatException)
                    {
                        return null;
                    }
                }
            }
            return null;
        }
    }
}
