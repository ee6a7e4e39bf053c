// Host stand-in for the Windows installer engine, which is not here; Mono's installutil.exe never
// sets an installer's Context nor passes its parameters. Only the host's part:
//   InstallUtil.exe [/u] <path of the .exe> [/key=value ...]
// creates each public Installer marked RunInstaller(true) in that assembly, gives it a Context
// whose Parameters hold each /key=value as given and assemblypath, then calls Install and Commit
// with one saved-state dictionary, or Uninstall with /u.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    public static class InstallUtil
    {
        public static void Main(string[] args)
        {
            bool uninstall = args[0].Equals("/u", StringComparison.OrdinalIgnoreCase);
            string assemblyPath = Path.GetFullPath(args[uninstall ? 1 : 0]);
            var context = new InstallContext();
            context.Parameters["assemblypath"] = assemblyPath;
            foreach (string arg in args.Skip(uninstall ? 2 : 1))
            {
                string[] parts = arg.TrimStart('/').Split(new[] { '=' }, 2);
                context.Parameters[parts[0]] = parts.Length > 1 ? parts[1] : "";
            }

            var installerTypes = Assembly.LoadFrom(assemblyPath).GetExportedTypes()
                .Where(type => typeof(Installer).IsAssignableFrom(type) && !type.IsAbstract
                    && type.GetCustomAttributes(typeof(RunInstallerAttribute), false)
                        .Cast<RunInstallerAttribute>().Any(attribute => attribute.RunInstaller));
            foreach (Type type in installerTypes)
            {
                var installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                var savedState = new Hashtable();
                if (uninstall)
                {
                    installer.Uninstall(savedState);
                    Console.WriteLine("Uninstalled: " + type.FullName);
                }
                else
                {
                    installer.Install(savedState);
                    installer.Commit(savedState);
                    Console.WriteLine("Installed and committed: " + type.FullName);
                }
            }
        }
    }
}
