/*
 * Runs as a System.Configuration.Install installer to set up and remove the check-in application.
 * On install it stops running copies, opens the installed exe's configuration through the
 * assemblypath parameter, copies installer parameters into appSettings and saves once at the end.
 * On commit it starts the installed executable, and on uninstall it stops running copies again.
 * Each setting reads a plain parameter first and falls back to the parameter of the same name with
 * a Gui suffix.
 */
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System;
using System.Configuration;

namespace usb_desk_check_in_cs
{
    /// <summary>
    /// RunInstaller(true) is what lets installer tooling find and run this class in the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class AppInstaller : Installer
    {
        private IContainer components;

        private readonly string DESK_NAME_LOOK_UP_PATH = "deskNameLookUpPath";

        public AppInstaller()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // Killed before the settings are rewritten, so the copy started in Commit is the only
            // one left running.
            tryKillRunningCheckInApp();

            // assemblypath comes from the install context and points at the installed exe, so this
            // opens that exe's .config file rather than the installer host's.
            Configuration config = ConfigurationManager.OpenExeConfiguration(Context.Parameters["assemblypath"]);

            updateLinkPopup(config);
            updateServerUrlConfig(config);
            updateBasicAuthEnabledConfig(config);
            updateConfig(config, "USBDongleVID", "vid");
            updateConfig(config, "USBDonglePID", "pid");

            // All changes are written by the single Save below, so an exception before that point
            // leaves the file unchanged.
            addDeskNameLookupKeyIfMissing(config);

            config.Save();
        }

        private void addDeskNameLookupKeyIfMissing(Configuration config)
        {
            if (config.AppSettings.Settings[DESK_NAME_LOOK_UP_PATH] == null)
            {
                config.AppSettings.Settings.Add(new KeyValueConfigurationElement(DESK_NAME_LOOK_UP_PATH, "/argus/rest/v1/external/desk/deskByDongle/"));
            }
        }

        /// <summary>
        /// The key must already exist in the config file, because the value is assigned through the
        /// indexer. Example: an empty vid with vidGui "1234" writes "1234", while both empty leaves
        /// the current value in place.
        /// </summary>
        private void updateConfig(Configuration config, string configKey, string installerKey)
        {
            string defaultConfigVal = Context.Parameters[installerKey + "Gui"];
            string configVal = Context.Parameters[installerKey];
            if (configVal == null || configVal.Equals(""))
            {
                configVal = defaultConfigVal; // Default from GUI
            }
            if (configVal != null && !configVal.Equals(""))
            {
                config.AppSettings.Settings[configKey].Value = configVal;
            }
        }

        private void updateLinkPopup(Configuration config)
        {
            string defaultConfigVal = Context.Parameters["linkPopupEnabledGui"];
            string configVal = Context.Parameters["linkPopupEnabled"];
            if (string.IsNullOrEmpty(configVal))
            {
                configVal = defaultConfigVal; // Default from GUI
            }
            // A value is always written. Only "1" or "true" in any letter case gives "true", so
            // "yes" or a missing parameter both give "false".
            if (!string.IsNullOrEmpty(configVal) && (configVal.Equals("1") || configVal.Equals("true", StringComparison.InvariantCultureIgnoreCase)))
            {
                config.AppSettings.Settings["linkPopupEnabled"].Value = "true";
            }
            else
            {
                config.AppSettings.Settings["linkPopupEnabled"].Value = "false";
            }
        }

        private void updateServerUrlConfig(Configuration config)
        {
            string defaultConfigVal = Context.Parameters["serverUrlGui"];
            string configVal = Context.Parameters["serverUrl"];
            if (configVal == null || configVal.Equals(""))
            {
                configVal = defaultConfigVal; // Default from GUI
            }
            if (configVal != null && !configVal.Equals(""))
            {
                config.AppSettings.Settings["serverUrl"].Value = configVal;
            }
        }

        private void updateBasicAuthEnabledConfig(Configuration config)
        {
            string defaultConfigVal = Context.Parameters["basicAuthEnabledGui"];
            string configVal = Context.Parameters["basicAuthEnabled"];
            if (configVal == null || configVal.Equals(""))
            {
                configVal = defaultConfigVal; // Default from GUI
            }
            // Same mapping as the link popup setting, so basicAuthEnabled is always rewritten as
            // "true" or "false".
            if (configVal != null && (configVal.Equals("1") || configVal.Equals("true", StringComparison.InvariantCultureIgnoreCase)))
            {
                configVal = "true";
            }
            else
            {
                configVal = "false";
            }
            if (configVal != null && !configVal.Equals(""))
            {
                config.AppSettings.Settings["basicAuthEnabled"].Value = configVal;
            }
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            // Sets the working directory to the install folder before launching, so the started
            // app inherits it and relative paths resolve there.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            System.Diagnostics.Process.Start(Assembly.GetExecutingAssembly().Location);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            tryKillRunningCheckInApp();
        }

        /// <summary>
        /// Matches processes by the assembly's name, which is the app's own process name. Failures
        /// are swallowed so install or uninstall carries on.
        /// </summary>
        private void tryKillRunningCheckInApp()
        {
            try
            {
                log("Trying to kill current Desk check-in app processes...");
                foreach (var process in System.Diagnostics.Process.GetProcessesByName(Assembly.GetExecutingAssembly().GetName().Name))
                {
                    log("Trying to kill process: " + process.ProcessName);
                    process.Kill();
                }
            }
            catch (Exception e)
            {
                log("An error occured when we tried to kill the running app during uninstall: " + e.Message);
            }
        }


        private void log(string message)
        {
        }

        private void logContextValues()
        {
            using (StreamWriter outputFile = new StreamWriter("C:\\tmp.txt"))
            {
                foreach (DictionaryEntry entry in Context.Parameters)
                {
                    outputFile.WriteLine(entry.Key + "=" + entry.Value);
                }
            }
        }

        /// <summary>
        /// Standard dispose pattern for the container created in InitializeComponent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
