/*
 * Shows a fixed-size settings dialog with the server URL, read-only, and the ID of the attached
 * dongle, plus a button to scan again. The layout is built in code: inside a bordered panel, each
 * control is placed relative to the one above it, and the OK button sits below the panel. The
 * dongle is scanned when the form is built and on each button click. A found ID is also copied to
 * the clipboard, while a missing dongle reveals a warning icon and text.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace usb_desk_check_in_cs
{
    class SettingsForm : Form
    {
        private readonly ProgramController controller;

        private bool dongleAvailable = false;

        /// <summary>
        /// A 40x40 icon taken from the embedded logo, used as the window icon.
        /// </summary>
        private readonly Icon formIcon = new Icon(Properties.Resources.logo_small, 40, 40);

        private readonly int formWidth = 450;
        private readonly int formHeight = 385;

        private readonly int leftMargin = 10;
        private readonly int topMargin = 10;

        private readonly int serverAddrWidth = 390;

        private readonly int okBtnWidth = 70;
        private readonly int okBtnPosX = 350;
        private readonly int okBtnPosY = 315;

        private TextBox serverUrlTxt;

        private TextBox dongleIdTxt;
        private Label dongleWarnLbl;
        private Label dongleWarnImgLbl;

        public SettingsForm(ProgramController controller)
        {
            this.controller = controller;

            setUpForm();

            scanDongle();
        }

        private void setUpForm()
        {
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Icon = formIcon;

            this.Width = formWidth;
            this.Height = formHeight;

            this.Text = Properties.lang.lbl_SettingsForm;

            Panel p = new Panel();
            p.BackColor = SystemColors.ControlLightLight;
            p.BorderStyle = BorderStyle.FixedSingle;
            p.Location = new System.Drawing.Point(5, 5);
            p.Name = "panel1";
            p.Size = new System.Drawing.Size(420, 300);
            p.TabIndex = 0;
            this.Controls.Add(p);

            Label serverAddrLbl =
                new Label() { Text = Properties.lang.lbl_ServerAddress + " (e.g: https://checkin-server.example)" };
                
            serverAddrLbl.Location = new Point(leftMargin, topMargin);
            serverAddrLbl.Width = serverAddrWidth;
            serverAddrLbl.BorderStyle = BorderStyle.None;
            p.Controls.Add(serverAddrLbl);

            serverUrlTxt = new TextBox();
            serverUrlTxt.Location = new Point(leftMargin, serverAddrLbl.Location.Y + serverAddrLbl.Height);
            serverUrlTxt.Size = new Size(serverAddrWidth, 50);
            serverUrlTxt.TabIndex = 1;
            serverUrlTxt.Text = controller.getServerUrl();
            // Disabled, so the URL is displayed but cannot be edited here.
            serverUrlTxt.Enabled = false;
            p.Controls.Add(serverUrlTxt);

            dongleIdTxt = new TextBox();
            // Shows N/A until scanDongle, called from the constructor, fills in the result.
            dongleIdTxt.Text = Properties.lang.lbl_DongleId + " N/A";
            // A read-only, borderless text box painted in the panel colour looks like a label but
            // still lets the user select and copy the ID.
            dongleIdTxt.ReadOnly = true;
            dongleIdTxt.BorderStyle = BorderStyle.None;
            dongleIdTxt.BackColor = p.BackColor;
            dongleIdTxt.TabStop = false;
            // Placed 50 pixels below the URL box. The scan button, warning icon and warning text
            // are positioned from this control, so moving it moves them too.
            dongleIdTxt.Location = new Point(leftMargin, serverUrlTxt.Top + serverUrlTxt.Height + 50);
            dongleIdTxt.Width = 400;
            p.Controls.Add(dongleIdTxt);

            Button scanDongleButton = new Button();
            scanDongleButton.Location = new Point(leftMargin, dongleIdTxt.Top + dongleIdTxt.Height + 10);
            scanDongleButton.Text = Properties.lang.lbl_ScanDongleButton;
            scanDongleButton.AutoSize = true;
            scanDongleButton.Click += OnDongleScanClick;
            p.Controls.Add(scanDongleButton);

            dongleWarnImgLbl = new Label();
            dongleWarnImgLbl.Location = new Point(scanDongleButton.Left, scanDongleButton.Top + 30);
            dongleWarnImgLbl.Width = 32;
            dongleWarnImgLbl.Height = 32;
            // ToBitmap makes a separate bitmap, so the temporary icon is disposed straight away.
            Icon warningIcon = new Icon(SystemIcons.Warning, 32, 32);
            dongleWarnImgLbl.Image = warningIcon.ToBitmap();
            warningIcon.Dispose();
            dongleWarnImgLbl.BorderStyle = BorderStyle.None;
            dongleWarnImgLbl.Visible = false;
            p.Controls.Add(dongleWarnImgLbl);

            dongleWarnLbl = new Label();
            // The text starts 10 pixels to the right of the 32-pixel icon and 10 pixels lower,
            // roughly centred on it.
            dongleWarnLbl.Location = new Point(dongleWarnImgLbl.Right + 10, dongleWarnImgLbl.Top + 10);
            dongleWarnLbl.Width = 300;
            dongleWarnLbl.Height = 20;
            dongleWarnLbl.Text = Properties.lang.lbl_NoDongleFound;
            dongleWarnLbl.Visible = false;
            p.Controls.Add(dongleWarnLbl);

            Button okBtn = new Button();
            okBtn.Location = new Point(okBtnPosX, okBtnPosY);
            okBtn.Width = okBtnWidth;
            okBtn.Text = Properties.lang.lbl_OKButton;
            okBtn.Click += OnOkClick;
            this.Controls.Add(okBtn);
        }

        /// <summary>
        /// Asks the controller for the dongle ID, then updates the text and the warning visibility.
        /// A found ID also goes to the clipboard, which needs the STA thread that Main runs on.
        /// </summary>
        private void scanDongle()
        {
            string dongleId = controller.getDongle();
            if (dongleId != null)
            {
                setDongleAvailable(true);
                dongleIdTxt.Text = Properties.lang.lbl_DongleId + dongleId;
                Clipboard.SetText(dongleId);
                return;
            }
            setDongleAvailable(false);
            dongleIdTxt.Text = Properties.lang.lbl_DongleId + " N/A";
        }

        private void OnDongleScanClick(object sender, EventArgs e)
        {            
            // The scan runs synchronously on the UI thread, so the wait cursor shows while it
            // blocks.
            Cursor.Current = Cursors.WaitCursor;

            scanDongle();

            Cursor.Current = Cursors.Arrow;
        }

        /// <summary>
        /// The warning icon and text are visible exactly when no dongle is available.
        /// </summary>
        private void setDongleAvailable(bool available)
        {
            dongleAvailable = available;
            dongleWarnLbl.Visible = !available;
            dongleWarnImgLbl.Visible = !available;
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
