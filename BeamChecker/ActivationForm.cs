/*
 * A modal dialog that takes a licence key and sends it, with the computer ID and a public key, to
 * OnlineLicenseClient.Activate on a thread-pool thread, then passes the result back to the UI
 * thread. The working flag is shared by the activate handler, the Exit button and FormClosing, so
 * the dialog stays open while a request is running. On success the returned record is saved
 * through OnlineActivationStore.Save before License is set and the dialog closes with OK. A failed
 * activation or a failed save leaves the form open so the user can try again.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BeamCheckerCommercial
{
    internal sealed class ActivationForm : Form
    {
        private readonly string machineId;
        private readonly string publicKey;
        private readonly TextBox keyBox;
        private readonly Label statusLabel;
        private readonly Button activateButton;
        /// <summary>
        /// Set to true just before the request is queued and back to false in ActivationFinished;
        /// while it is true, Exit does nothing and closing is cancelled.
        /// </summary>
        private bool working;

        /// <summary>
        /// Stays null until an activation succeeds and its record is saved; callers should read it
        /// only after DialogResult.OK.
        /// </summary>
        internal OnlineLicenseInfo License { get; private set; }

        /// <summary>
        /// machine is shown read-only and sent with the key; publicKeyXml is passed unchanged to
        /// Activate; licenceError adds a notice label only when it is not blank.
        /// </summary>
        internal ActivationForm(string machine, string publicKeyXml, string licenceError)
        {
            machineId = machine;
            publicKey = publicKeyXml;
            Text = "BeamChecker Pro - Online Activation";
            ClientSize = new Size(630, 475);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.FromArgb(244, 247, 251);
            Font = new Font("Segoe UI", 9);

            Controls.Add(NewLabel(ProductIdentity.ProductName, 26, 18, 575, 36, 20, FontStyle.Bold, Color.FromArgb(20, 45, 76)));
            Controls.Add(NewLabel("Secure online licence activation", 28, 57, 560, 24, 10, FontStyle.Regular, Color.FromArgb(75, 91, 110)));

            Panel panel = new Panel { Left = 24, Top = 94, Width = 582, Height = 350, BackColor = Color.White };
            Controls.Add(panel);

            statusLabel = NewLabel("Activation required - enter the licence key supplied by the seller.", 20, 17, 540, 38, 10.5f, FontStyle.Bold, Color.FromArgb(185, 48, 48));
            panel.Controls.Add(statusLabel);
            if (!string.IsNullOrWhiteSpace(licenceError))
            {
                panel.Controls.Add(NewLabel("Licence notice: " + licenceError, 20, 55, 540, 42, 8.5f, FontStyle.Regular, Color.FromArgb(150, 65, 36)));
            }

            panel.Controls.Add(NewLabel("COMPUTER ID", 20, 103, 190, 18, 8, FontStyle.Bold, Color.FromArgb(95, 108, 122)));
            TextBox idBox = new TextBox { Left = 20, Top = 124, Width = 400, ReadOnly = true, Text = machineId, Font = new Font("Consolas", 11), BackColor = Color.FromArgb(245, 247, 250) };
            panel.Controls.Add(idBox);
            Button copyButton = NewButton("Copy ID", 430, 122, 130, 29, false);
            // Copies the machineId field itself, not the text box, so the copied value matches
            // what is sent.
            copyButton.Click += delegate { Clipboard.SetText(machineId); };
            panel.Controls.Add(copyButton);

            panel.Controls.Add(NewLabel("LICENCE KEY", 20, 171, 190, 18, 8, FontStyle.Bold, Color.FromArgb(95, 108, 122)));
            // Upper casing converts typed and pasted keys, so the key that is read is already
            // upper-case.
            keyBox = new TextBox { Left = 20, Top = 193, Width = 400, Height = 27, Font = new Font("Consolas", 9), CharacterCasing = CharacterCasing.Upper };
            panel.Controls.Add(keyBox);
            Button pasteButton = NewButton("Paste", 430, 191, 130, 30, false);
            pasteButton.Click += delegate
            {
                // Only text on the clipboard is used, trimmed of surrounding whitespace; anything
                // else leaves the key box unchanged.
                if (Clipboard.ContainsText()) keyBox.Text = Clipboard.GetText().Trim();
            };
            panel.Controls.Add(pasteButton);

            activateButton = NewButton("Activate Online", 20, 244, 160, 40, true);
            activateButton.Click += ActivateClicked;
            panel.Controls.Add(activateButton);
            Button exitButton = NewButton("Exit", 190, 244, 100, 40, false);
            exitButton.Click += delegate
            {
                if (!working)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            };
            panel.Controls.Add(exitButton);

            panel.Controls.Add(NewLabel("Secure connection: activation.vendor.example", 20, 298, 540, 20, 8.5f, FontStyle.Bold, Color.FromArgb(28, 137, 91)));
            panel.Controls.Add(NewLabel("Only licence and computer identification are sent. Drawing files stay on this computer.", 20, 321, 540, 20, 8, FontStyle.Regular, Color.FromArgb(95, 108, 122)));

            // This also covers the title-bar close button, so the dialog cannot be dismissed
            // before the result arrives.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (working) e.Cancel = true;
            };
        }

        private void ActivateClicked(object sender, EventArgs e)
        {
            // A key made only of whitespace counts as empty, and no request is sent.
            if (string.IsNullOrWhiteSpace(keyBox.Text))
            {
                MessageBox.Show("Enter the licence key supplied by the seller.", "Licence key required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                keyBox.Focus();
                return;
            }
            // The state is changed before the work is queued, and the button is disabled, so a
            // second click cannot start a parallel request.
            working = true;
            activateButton.Enabled = false;
            keyBox.Enabled = false;
            UseWaitCursor = true;
            statusLabel.Text = "Connecting securely and activating this computer...";
            statusLabel.ForeColor = Color.FromArgb(25, 103, 210);
            // The key is read on the UI thread because the worker delegate must not touch
            // controls.
            string enteredKey = keyBox.Text.Trim();

            ThreadPool.QueueUserWorkItem(delegate
            {
                // Activate blocks on the network, so it runs off the UI thread to keep the form
                // responsive.
                OnlineOperationResult result = OnlineLicenseClient.Activate(enteredKey, machineId, publicKey);
                // BeginInvoke posts ActivationFinished to the UI thread. If posting throws, the
                // exception is discarded and ActivationFinished does not run.
                try { BeginInvoke(new Action(delegate { ActivationFinished(result); })); } catch { }
            });
        }

        private void ActivationFinished(OnlineOperationResult result)
        {
            // Controls are re-enabled before the outcome is checked, so every failure path leaves
            // the form ready for another attempt.
            working = false;
            UseWaitCursor = false;
            activateButton.Enabled = true;
            keyBox.Enabled = true;
            // A null result is handled like a failure but shows a generic message, because there
            // is no Message to display.
            if (result == null || !result.Success)
            {
                statusLabel.Text = "Activation was not completed.";
                statusLabel.ForeColor = Color.FromArgb(185, 48, 48);
                MessageBox.Show(result == null ? "The licensing service did not return a result." : result.Message, "Activation failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Saving comes before License is assigned; if it throws, the error is shown, License
            // is not set and the dialog stays open.
            try
            {
                OnlineActivationStore.Save(result.Record);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The activation succeeded but could not be saved.\r\n\r\n" + ex.Message, "Activation storage failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            License = result.License;
            // With no ExpiryDate the licence is reported as lifetime; otherwise the date is
            // formatted as day, short month name and four-digit year, followed by DaysRemaining.
            string expiry = License.ExpiryDate.HasValue ? "Expires " + License.ExpiryDate.Value.ToString("dd MMM yyyy") + " (" + License.DaysRemaining + " day(s) remaining)." : "Lifetime licence - no expiry.";
            MessageBox.Show("BeamChecker Pro is activated for " + License.Customer + ".\r\n\r\n" + expiry, "Activation complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Each label gets its own Segoe UI font at the given size and style, so labels can differ
        /// from the form's default 9-point font.
        /// </summary>
        private static Label NewLabel(string text, int left, int top, int width, int height, float size, FontStyle style, Color color)
        {
            return new Label { Text = text, Left = left, Top = top, Width = width, Height = height, Font = new Font("Segoe UI", size, style), ForeColor = color };
        }

        /// <summary>
        /// Primary buttons are borderless with white text on blue; the others are white with a
        /// one-pixel border.
        /// </summary>
        private static Button NewButton(string text, int left, int top, int width, int height, bool primary)
        {
            Button button = new Button { Text = text, Left = left, Top = top, Width = width, Height = height, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.BackColor = primary ? Color.FromArgb(25, 103, 210) : Color.White;
            button.ForeColor = primary ? Color.White : Color.FromArgb(35, 57, 80);
            return button;
        }
    }
}
