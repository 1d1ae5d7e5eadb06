/*
 * Shows a fixed-size setup dialog that takes a device enrollment token and installs the agent from
 * the bundle's agent folder against the given server URL, optionally with RustDesk enabled. The
 * install button is enabled by a non-blank token, or by AgentReplacement.RecoveryPending even when
 * the box is empty. The installing flag, set only while InstallClient is awaited, keeps the button
 * off and blocks user closes until the attempt ends.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QuadeNor.Rmm.Desktop;

internal sealed class ClientEnrollmentForm : Form
{
    /// <summary>
    /// Masked entry capped at 256 characters; only its trimmed text is sent.
    /// </summary>
    private readonly TextBox tokenBox;
    private readonly Button installButton;
    private readonly Label status;
    private bool installing;

    public ClientEnrollmentForm(string serverUrl, bool enableRustDesk)
    {
        tokenBox = new TextBox
        {
            UseSystemPasswordChar = true,
            MaxLength = 256,
            Dock = DockStyle.Fill
        };
        installButton = new Button { Text = "Install agent", AutoSize = true, Enabled = false };
        status = new Label { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(3, 8, 3, 0) };
        Text = "DaldeNia Windows Agent Setup";
        Font = new Font("Segoe UI", 10.0f);
        ClientSize = new Size(530, 222);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20),
            ColumnCount = 1,
            RowCount = 6
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Every row auto-sizes, so row 1 collapses when the RustDesk notice is not added.
        for (var i = 0; i < layout.RowCount; i++)
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label
        {
            Text = serverUrl,
            AutoSize = true,
            Margin = new Padding(3, 3, 3, 12)
        }, 0, 0);
        if (enableRustDesk)
        {
            layout.Controls.Add(new Label
            {
                Text = "Setup also enables RustDesk remote support.",
                AutoSize = true,
                Margin = new Padding(3, 0, 3, 8)
            }, 0, 1);
        }
        layout.Controls.Add(new Label { Text = "Device enrollment token", AutoSize = true }, 0, 2);
        layout.Controls.Add(tokenBox, 0, 3);
        layout.Controls.Add(installButton, 0, 4);
        layout.Controls.Add(status, 0, 5);
        Controls.Add(layout);
        UpdateInstallButton();

        // Unlike UpdateInstallButton, this checks installing, so typing cannot re-enable the
        // button mid-install.
        tokenBox.TextChanged += (_, _) =>
            installButton.Enabled = !installing && (tokenBox.Text.Trim().Length > 0
                || AgentReplacement.RecoveryPending);
        installButton.Click += async (_, _) =>
        {
            installing = true;
            installButton.Enabled = false;
            tokenBox.Enabled = false;
            // The trimmed token is copied before the box is cleared, so it no longer sits in the
            // control during or after the install.
            var enrollmentToken = tokenBox.Text.Trim();
            tokenBox.Clear();
            status.Text = "Installing and enrolling the agent…";
            try
            {
                // On success the status shows whatever text InstallClient returns.
                status.Text = await AgentReplacement.InstallClient(
                    Path.Combine(Program.FindBundle(), "agent"),
                    serverUrl,
                    enrollmentToken,
                    enableRustDesk);
            }
            catch (Exception error)
            {
                // Failures get a short status line, plus a dialog with the text from
                // Program.SafeMessage.
                status.Text = "Setup couldn't finish.";
                MessageBox.Show(Program.SafeMessage(error), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after success or failure; UpdateInstallButton re-reads RecoveryPending, so
                // the button may now say "Resume setup".
                installing = false;
                tokenBox.Enabled = true;
                UpdateInstallButton();
                tokenBox.Focus();
            }
        };
        FormClosing += (_, args) =>
        {
            // Only user-initiated closes are cancelled mid-install; other close reasons go
            // through.
            if (installing && args.CloseReason == CloseReason.UserClosing)
                args.Cancel = true;
        };
        AcceptButton = installButton;
        ActiveControl = tokenBox;
    }
    /// <summary>
    /// Ignores installing, so it is called only when no install is running.
    /// </summary>
    private void UpdateInstallButton()
    {
        var resuming = AgentReplacement.RecoveryPending;
        installButton.Text = resuming ? "Resume setup" : "Install agent";
        installButton.Enabled = resuming || tokenBox.Text.Trim().Length > 0;
    }
}
