/*
 * Dialog where the user links or unlinks a web account for this computer. The constructor reads
 * the controller's current linked account to choose the label text and to decide which of two
 * overlapping buttons is visible. Clicking Link awaits the controller's browser-based linking and
 * then stores the result through the controller. Unlink asks for confirmation and then clears the
 * account. toggleLinkedAccount keeps the label, the button visibility and the controller state in
 * step.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using usb_desk_check_in_cs.Properties;

namespace usb_desk_check_in_cs
{
    class LinkAccountForm : Form
    {
        private readonly ProgramController controller;

        private Label loggedInUserLbl;
        private Button linkBtn;
        private Button unLinkBtn;
        private Label linkedAccountLbl;

        private readonly Icon formIcon = new Icon(Resources.logo_small, 40, 40);
        private readonly int formWidth = 450;
        private readonly int formHeight = 400;

        private readonly int linkedAccountLblPosX = 20;
        private readonly int linkedAccountLblPosY = 20;
        private readonly int linkedAccountLblWidth = 300;

        private readonly int linkedAccountBtnWidth = 120;

        private readonly int okBtnWidth = 70;
        private readonly int okBtnPosX = 350;
        private readonly int okBtnPosY = 315;

        private readonly Font formFont = new Font(SystemFonts.DefaultFont.FontFamily, 12);

        /// <summary>
        /// Layout is computed top-down: each control's position depends on the height of the one
        /// above it, so the controls must be created in this order.
        /// </summary>
        public LinkAccountForm(ProgramController controller)
        {
            this.controller = controller;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = false;
            this.MaximizeBox = false;

            this.Icon = formIcon;
            this.Width = formWidth;
            this.Height = formHeight;
            this.Text = Properties.lang.txt_UserAccountMenu;

            Panel panel1 = new Panel();
            panel1.BackColor = SystemColors.ControlLightLight;
            panel1.BorderStyle = BorderStyle.FixedSingle;

            panel1.Location = new Point(5, 5);
            panel1.Name = "panel1";
            panel1.Size = new Size(420, 300);
            panel1.TabIndex = 0;

            this.Controls.Add(panel1);

            // Linked account
            linkedAccountLbl = new Label();
            linkedAccountLbl.Location = new Point(linkedAccountLblPosX, linkedAccountLblPosY);
            linkedAccountLbl.Width = linkedAccountLblWidth;
            linkedAccountLbl.Font = formFont;
            linkedAccountLbl.AutoSize = true;
            linkedAccountLbl.MaximumSize = new Size(350, 0);
            linkedAccountLbl.BorderStyle = BorderStyle.None;
            // Text is assigned after AutoSize and MaximumSize, so the Height read just below
            // already reflects the wrapped text.
            linkedAccountLbl.Text = buildLinkedAccountText(controller.getLinkedAccount());
            panel1.Controls.Add(linkedAccountLbl);

            // Places the buttons 10 pixels under the label. For example, a label at y 20 that is
            // 20 pixels high puts the buttons at y 50.
            Point linkBtnLocation = new Point(linkedAccountLbl.Location.X, linkedAccountLbl.Location.Y + linkedAccountLbl.Height + 10);

            // Link button
            linkBtn = new Button();
            linkBtn.Location = linkBtnLocation;
            linkBtn.Width = linkedAccountBtnWidth;
            linkBtn.Text = Properties.lang.lbl_LinkButton;
            linkBtn.Click += OnLinkClickAsync;
            linkBtn.Visible = (controller.getLinkedAccount() == null);
            panel1.Controls.Add(linkBtn);

            // Unlink button
            unLinkBtn = new Button();
            // Shares the link button's position; exactly one of the two buttons is visible at a
            // time.
            unLinkBtn.Location = linkBtnLocation;
            unLinkBtn.Width = linkedAccountBtnWidth;
            unLinkBtn.Text = Properties.lang.lbl_UnlinkButton;
            unLinkBtn.Click += OnUnLinkClick;
            unLinkBtn.Visible = (controller.getLinkedAccount() != null);
            panel1.Controls.Add(unLinkBtn);

            //--------------------------------------------
            Button linkedAccountBtnRef = (controller.getLinkedAccount() == null) ? linkBtn : unLinkBtn;

            // Info
            loggedInUserLbl = new Label();
            loggedInUserLbl.Location = new Point(linkedAccountBtnRef.Location.X, (linkedAccountBtnRef.Location.Y + linkedAccountBtnRef.Height + 30));
            loggedInUserLbl.AutoSize = true;
            loggedInUserLbl.MaximumSize = new Size(400, 0);
            loggedInUserLbl.Font = formFont;
            loggedInUserLbl.Text = "Logged in on this computer with account: " + controller.getLoggedInUser();
            panel1.Controls.Add(loggedInUserLbl);

            //--------------------------------------
            Button okBtn = new Button();
            okBtn.Location = new Point(okBtnPosX, okBtnPosY);
            okBtn.Width = okBtnWidth;
            okBtn.Text = Properties.lang.lbl_OKButton;
            okBtn.Click += OnOkClick;
            this.Controls.Add(okBtn);
        }

        /// <summary>
        /// Null gives the not-linked text. Otherwise the localized prefix is followed by the
        /// display name with the user id in parentheses.
        /// </summary>
        private string buildLinkedAccountText(LinkAccountHttpListener.LinkedAccount linkedAccount)
        {
            if (linkedAccount == null)
            {
                return Properties.lang.lbl_NotLinked;
            }
            else
            {
                return Properties.lang.lbl_Linked + linkedAccount.ToDisplay();
            }
        }

        /// <summary>
        /// async void because it is an event handler. The await resumes on the UI thread, so
        /// updating the label and buttons afterwards is allowed. The task finishes only when the
        /// browser calls back to the local listener.
        /// </summary>
        private async void OnLinkClickAsync(object sender, EventArgs e)
        {
            LinkAccountHttpListener.LinkAccountResult result = await controller.LinkAccount();
            if (result.success)
            {
                // Persists the account and switches the reported user name before the label reads
                // it back from the controller.
                controller.setLinkedAccount(result.linkedAccount);
                linkedAccountLbl.Text = buildLinkedAccountText(controller.getLinkedAccount());
                toggleLinkedAccount(true);
            }
            else
            {
                // On failure the view is reset to the not-linked state, and the controller's
                // account is left as it was.
                toggleLinkedAccount(false);
                MessageBox.Show(Properties.lang.txt_LinkFailed);
            }
        }

        /// <summary>
        /// True only swaps the buttons and leaves the label to the caller. False also resets the
        /// label to the not-linked text.
        /// </summary>
        private void toggleLinkedAccount(bool accountLinked)
        {
            if (accountLinked)
            {
                linkBtn.Visible = false;
                unLinkBtn.Visible = true;
            }
            else
            {
                linkBtn.Visible = true;
                unLinkBtn.Visible = false;
                linkedAccountLbl.Text = buildLinkedAccountText(null);
            }
        }

        private void OnUnLinkClick(object sender, EventArgs e)
        {
            // Only a Yes answer clears the stored account and reverts the reported user to the
            // Windows login.
            if (MessageBox.Show(Properties.lang.txt_UnlinkPopupHeader, Properties.lang.txt_UnlinkPopupCaption, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                controller.clearLinkedAccount();
                toggleLinkedAccount(false);
            }

        }

        private void OnOkClick(object sender, EventArgs e)
        {
            this.Close();
        }

    }
}
