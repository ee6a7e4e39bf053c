/*
 * Runs AppInstaller.Install as an installer host would, on a copy of the program and its installed
 * config in a fresh temporary folder. It then reads the copied config back through
 * ConfigurationManager to see which appSettings the parameters produced. The folder is deleted at
 * the end.
 */
using System.Collections;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using Xunit;

namespace usb_desk_check_in_cs
{
    public class InstallerTests
    {
        [Fact]
        public void installWritesTheParametersIntoTheExeConfig()
        {
            string folder = Path.Combine(Path.GetTempPath(), "desk-check-in-install-" + System.Guid.NewGuid());
            Directory.CreateDirectory(folder);
            string exe = Path.Combine(folder, "usb-desk-check-in-cs.exe");
            File.Copy("usb-desk-check-in-cs.exe", exe);
            File.Copy("installed/usb-desk-check-in-cs.exe.config", exe + ".config");

            var installer = new AppInstaller { Context = new InstallContext() };
            installer.Context.Parameters["assemblypath"] = exe;
            installer.Context.Parameters["serverUrl"] = "http://localhost:9000";
            // The flag is passed as 1 and comes out as true in the config.
            installer.Context.Parameters["basicAuthEnabled"] = "1";
            // vid is empty while vidGui is set, but pid and pidGui are both set: the empty vid
            // gives way to vidGui (4321), while the filled pid (8765) wins over pidGui.
            installer.Context.Parameters["vid"] = "";
            installer.Context.Parameters["vidGui"] = "4321";
            installer.Context.Parameters["pid"] = "8765";
            installer.Context.Parameters["pidGui"] = "1111";
            installer.Install(new Hashtable());

            var settings = ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings;
            Assert.Equal("http://localhost:9000", settings["serverUrl"].Value);
            Assert.Equal("true", settings["basicAuthEnabled"].Value);
            Assert.Equal("4321", settings["USBDongleVID"].Value);
            Assert.Equal("8765", settings["USBDonglePID"].Value);
            Assert.Equal("false", settings["linkPopupEnabled"].Value);
            Assert.Equal("/argus/rest/v1/external/desk/deskByDongle/", settings["deskNameLookUpPath"].Value);
            Directory.Delete(folder, true);
        }
    }
}
