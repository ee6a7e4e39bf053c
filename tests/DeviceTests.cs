/*
 * Checks how the attached USB devices are found and read: DongleReader over a USBDeviceLocator for
 * the configured VID and PID, the splitting of a PnP device ID by USBDeviceInfo, and the dongle
 * scan on SettingsForm. Each step sets the attached devices with plug and reads the result back.
 * The constructor clears them before every test.
 */
using System.Windows.Forms;
using Xunit;
using static usb_desk_check_in_cs.TestSupport;

namespace usb_desk_check_in_cs
{
    public class DeviceTests
    {
        public DeviceTests()
        {
            plug();
        }

        [Fact]
        public void dongleReaderFollowsPluggingAndUnplugging()
        {
            var reader = new DongleReader(new USBDeviceLocator(ProgramConfig.VID, ProgramConfig.PID));
            plug("USB\\VID_9999&PID_5678\\OTHER", DONGLE_1);
            Assert.Equal("SERIAL1", reader.getDongleId());
            // The first pair of the lists is searched too; a different unit is found once the first is gone.
            plug("USB\\VID_1111&PID_2222\\SERIAL3");
            Assert.Equal("SERIAL3", reader.getDongleId());
            plug(DONGLE_2);
            Assert.Equal("SERIAL2", reader.getDongleId());
            plug();
            Assert.Null(reader.getDongleId());
        }

        [Fact]
        public void deviceIdIsSplitIntoVendorProductAndSerial()
        {
            var info = new USBDeviceInfo("USB\\VID_1234&PID_5678\\ABC");
            Assert.Equal(new[] { "1234", "5678", "ABC" }, new[] { info.VID, info.PID, info.SerialNo });
            var bare = new USBDeviceInfo("NODEVICE");
            // An ID without the USB\VID_&PID_\serial shape gives N/A for all three parts, not null
            // and not an exception.
            Assert.Equal(new[] { "N/A", "N/A", "N/A" }, new[] { bare.VID, bare.PID, bare.SerialNo });
        }

        [Fact]
        public void settingsScanShowsTheDongleOrTheWarning()
        {
            plug(DONGLE_1);
            var controller = new ProgramController(new MeltadexServerConnection("http://localhost:18080"), new CountingCallback());
            using (var settings = new SettingsForm(controller))
            {
                settings.Show();
                Assert.Equal("http://localhost:18080", field<TextBox>(settings, "serverUrlTxt").Text);
                // When a dongle is found, the label and serial run together with no space; when
                // none is found, N/A follows a space. The found serial is also copied to the
                // clipboard.
                Assert.Equal("dongle IDSERIAL1", field<TextBox>(settings, "dongleIdTxt").Text);
                Assert.Equal("SERIAL1", Clipboard.GetText());
                Assert.False(field<Label>(settings, "dongleWarnLbl").Visible);

                plug();
                call(settings, "OnDongleScanClick", null, System.EventArgs.Empty);
                Assert.Equal("dongle ID N/A", field<TextBox>(settings, "dongleIdTxt").Text);
                Assert.True(field<Label>(settings, "dongleWarnLbl").Visible);
                Assert.Equal("dongle not found", field<Label>(settings, "dongleWarnLbl").Text);
            }
        }
    }
}
