/*
 * Shows a WinForms dialog that explains what uninstalling keeps and runs the removal. A four-row
 * table holds the logo, the title, a status label and a right-to-left button row. Clicking the
 * uninstall button sets busy, disables both buttons and runs UninstallEngine.Remove on the thread
 * pool. It then reports success or failure in the status label and re-enables the buttons. On
 * failure it calls UninstallEngine.SaveFailure, and the message depends on the exception type and
 * whether the log was saved. While busy is set, FormClosing refuses to close the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZALSALIO.SimKit.Setup
{
    internal sealed class UninstallWindow : Form
    {
        private readonly SetupButton remove = new SetupButton
        {
            Name = "UninstallAction",
            Text = "Uninstall Sim Kit",
            Primary = true
        };
        private readonly SetupButton close = new SetupButton { Text = "Cancel" };
        private readonly SetupLabel status = new SetupLabel { Dock = DockStyle.Fill };
        /// <summary>
        /// Set only while a removal task is running. The closing handler reads it.
        /// </summary>
        private bool busy;
        internal UninstallWindow(string localData)
        {
            Text = "Sim Kit · Uninstall";
            // Layout sizes are given for 96 DPI and scale with the display's DPI.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(640, 390);
            // Size is read after ClientSize is set, so the window cannot shrink below its initial
            // outer size.
            MinimumSize = Size;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 10f);
            BackColor = SetupStyle.Background;
            ForeColor = SetupStyle.Text;
            using (var manifestIcon = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("brand.ico"))
            {
                Icon = new Icon(manifestIcon);
            }
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(32),
                ColumnCount = 1,
                RowCount = 4
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var logo = new PictureBox
            {
                Size = new Size(184, 48),
                SizeMode = PictureBoxSizeMode.Zoom,
                AccessibleName = "Sim Kit",
                TabStop = false
            };
            using (var manifestLogo = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.png"))
            using (var loadedLogo = Image.FromStream(manifestLogo))
            {
                // Image.FromStream needs its stream kept open, so the logo is copied into a new
                // Bitmap before both are disposed.
                logo.Image = new Bitmap(loadedLogo);
            }
            layout.Controls.Add(logo, 0, 0);
            layout.Controls.Add(new SetupLabel
            {
                Text = "Uninstall Sim Kit",
                Dock = DockStyle.Fill,
                Font = new Font(Font.FontFamily, 20, FontStyle.Bold)
            }, 0, 1);
            status.Text = "Sim Kit will close and its application files will be removed.\n\nYour dashboards, settings, recordings and backups will be kept. Installed integrations stay in SimHub, OBS and Stream Deck.\n\nUninstalling does not cancel your subscription.";
            layout.Controls.Add(status, 0, 2);
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.RightToLeft,
                Margin = new Padding(0, 16, 0, 0)
            };
            // With right-to-left flow, the uninstall button added first sits at the far right and
            // Cancel sits to its left.
            buttons.Controls.Add(remove);
            buttons.Controls.Add(close);
            layout.Controls.Add(buttons, 0, 3);
            Controls.Add(layout);
            // Enter triggers Cancel rather than the uninstall, so removal needs an explicit click.
            AcceptButton = close;
            CancelButton = close;
            close.Click += (_, __) => Close();
            remove.Click += async (_, __) =>
            {
                busy = true;
                remove.Enabled = close.Enabled = false;
                status.Text = "Closing Sim Kit and removing its application files…";
                try
                {
                    // Removal runs off the UI thread. Awaiting it resumes here on the UI thread,
                    // so the label and buttons below can be updated directly.
                    await Task.Run(() => UninstallEngine.Remove(localData));
                    status.Text = "Sim Kit was removed. Your dashboards, settings, recordings and backups were kept.\n\nInstalled integrations and your subscription are unchanged.";
                    remove.Visible = false;
                    close.Text = "Close";
                }
                catch (Exception error)
                {
                    var saved = UninstallEngine.SaveFailure(localData, error);
                    // An InvalidDataException gets the support message. Other errors ask for a
                    // retry, and the Logs folder is mentioned only when SaveFailure wrote the
                    // file.
                    status.Text = error is InvalidDataException ?
                        "The installation folder could not be verified. Contact Sim Kit support for help removing it safely." :
                        "Sim Kit could not be fully removed. Close Sim Kit and try again." +
                        (saved ? " Details are in the Logs folder in your local Sim Kit app data." : "");
                    // The button stays visible with new text, so the user can run the whole
                    // removal again.
                    remove.Text = "Try again";
                }
                finally
                {
                    busy = false;
                    // Runs after success too, which re-enables Close, while the uninstall button
                    // stays hidden.
                    remove.Enabled = close.Enabled = true;
                }
            };
            FormClosing += (_, e) =>
            {
                if (busy)
                {
                    // Blocks every close path while removal runs, including the title-bar button
                    // and Alt+F4.
                    e.Cancel = true;
                }
            };
            // The logo and icon created in the constructor are disposed once the window has
            // closed.
            FormClosed += (_, __) => { logo.Image.Dispose(); Icon.Dispose(); };
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar is styled after the base handler runs, because it needs a native
            // window handle.
            SetupStyle.ApplyTitleBar(Handle);
        }
    }
}
