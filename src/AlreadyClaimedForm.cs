/*
 * Shows a fixed-size, centered dialog with the given message inside a bordered white panel, plus
 * an OK button that closes it. All layout comes from the pixel constants declared as fields. The
 * message is set once in the constructor, and nothing in the form changes it later.
 */
using System.Drawing;
using System.Windows.Forms;
using usb_desk_check_in_cs.Properties;
using System;

namespace usb_desk_check_in_cs
{
    class AlreadyClaimedForm : Form
    {
        /// <summary>
        /// Built from the embedded logo resource at 40 by 40 pixels, once for each form instance.
        /// </summary>
        private readonly Icon formIcon = new Icon(Resources.logo_small, 40, 40);
        private readonly int formWidth = 450;
        private readonly int formHeight = 400;

        private readonly int messageLblPosX = 20;
        private readonly int messageLblPosY = 20;
        private readonly int messageLblWidth = 300;

        private readonly int okBtnWidth = 70;
        private readonly int okBtnPosX = 350;
        private readonly int okBtnPosY = 315;

        private readonly Font formFont = new Font(SystemFonts.DefaultFont.FontFamily, 12);

        private Label messageLbl;

        public AlreadyClaimedForm(string message)
        {
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = false;
            this.MaximizeBox = false;

            this.Icon = formIcon;
            this.Width = formWidth;
            this.Height = formHeight;
            this.Text = "Information";

            Panel panel1 = new Panel();
            panel1.BackColor = SystemColors.ControlLightLight;
            panel1.BorderStyle = BorderStyle.FixedSingle;

            panel1.Location = new Point(5, 5);
            panel1.Name = "panel1";
            panel1.Size = new Size(420, 300);
            panel1.TabIndex = 0;

            this.Controls.Add(panel1);

            // Info
            messageLbl = new Label();
            messageLbl.Location = new Point(messageLblPosX, messageLblPosY);
            messageLbl.Width = messageLblWidth;
            messageLbl.Font = formFont;
            messageLbl.AutoSize = true;
            // A zero maximum height with AutoSize lets the label grow downward while wrapping text
            // at 350 pixels, so long messages stay inside the 420-pixel panel.
            messageLbl.MaximumSize = new Size(350, 0);
            messageLbl.BorderStyle = BorderStyle.None;
            messageLbl.Text = message;
            panel1.Controls.Add(messageLbl);

            //--------------------------------------
            Button okBtn = new Button();
            // Added to the form rather than the panel, so it sits below the panel, which spans
            // from y 5 to y 305.
            okBtn.Location = new Point(okBtnPosX, okBtnPosY);
            okBtn.Width = okBtnWidth;
            okBtn.Text = "OK";
            okBtn.Click += OnOkClick;
            this.Controls.Add(okBtn);
        }

        /// <summary>
        /// Only dismisses the window; nothing is reported back to the caller.
        /// </summary>
        private void OnOkClick(object sender, EventArgs e)
        {
            this.Close();
        }

    }
}
