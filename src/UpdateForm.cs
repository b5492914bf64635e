/*
 * Builds the single window: headings, a folder box prefilled from InstallLocation, a Browse
 * button, a status area and two action buttons laid out in a seven-row, two-column table. Both
 * action buttons call Run, which runs Apply on a thread-pool task, disables input meanwhile, and
 * shows either the returned message or the exception's message. When high contrast is on, the dark
 * palette is skipped and system colors are used.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class UpdateForm : Form {
    private readonly TextBox location = new TextBox();
    private readonly Label status = new Label();
    private readonly Button apply = new Button();
    private readonly Button restore = new Button();
    private readonly Button browse = new Button();
    /// <summary>
    /// These colors apply only when high contrast is off.
    /// </summary>
    private readonly Color canvas = Color.FromArgb(16, 16, 20);
    private readonly Color panel = Color.FromArgb(37, 34, 45);
    private readonly Color text = Color.FromArgb(243, 239, 247);
    private readonly Color muted = Color.FromArgb(188, 181, 198);
    private readonly Color lavender = Color.FromArgb(211, 189, 244);

    internal UpdateForm() {
        Text = "Charms Universe • Desktop interface";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new Size(580, 435);
        ClientSize = new Size(620, 395);
        // High contrast is read once here, so a change while the window is open does not restyle
        // it.
        var contrast = SystemInformation.HighContrast;
        BackColor = contrast ? SystemColors.Window : canvas;
        ForeColor = contrast ? SystemColors.WindowText : text;

        var layout = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            Padding = new Padding(28, 20, 28, 20),
            ColumnCount = 2,
            RowCount = 7,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Row 5, the status area, takes all leftover height, while every other row sizes to its
        // content.
        for (var row = 0; row < layout.RowCount; row++) {
            layout.RowStyles.Add(new RowStyle(row == 5 ? SizeType.Percent : SizeType.AutoSize, row == 5 ? 100f : 0f));
        }
        Controls.Add(layout);

        AddLabel(layout, "Charms Universe", 0, new Font("Georgia", 13f), ForeColor);
        AddLabel(layout, "Desktop interface", 1, new Font("Georgia", 28f), ForeColor);
        AddLabel(layout, "For Charms Universe 0.7.0 on Windows. Save your work and close the app before updating.", 2, Font, contrast ? ForeColor : muted);
        AddLabel(layout, "Installation folder", 3, Font, ForeColor);

        location.Dock = DockStyle.Fill;
        location.AccessibleName = "Installation folder";
        location.Text = InterfaceUpdate.InstallLocation();
        location.ForeColor = contrast ? SystemColors.WindowText : text;
        location.BackColor = contrast ? SystemColors.Window : panel;
        location.Margin = new Padding(0, 5, 12, 5);
        layout.Controls.Add(location, 0, 4);

        SetButton(browse, "Browse…", false);
        layout.Controls.Add(browse, 1, 4);
        // The path is only filled in here; it is validated when an action runs.
        browse.Click += delegate {
            using (var dialog = new FolderBrowserDialog { Description = "Choose the Charms Universe installation folder", ShowNewFolderButton = false }) {
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    location.Text = dialog.SelectedPath;
                }
            }
        };

        status.Dock = DockStyle.Fill;
        status.Padding = new Padding(0, 12, 0, 8);
        layout.Controls.Add(status, 0, 5);
        layout.SetColumnSpan(status, 2);

        var actions = new FlowLayoutPanel {
            AutoSize = true,
            Dock = DockStyle.Fill,
            WrapContents = true,
        };
        layout.Controls.Add(actions, 0, 6);
        layout.SetColumnSpan(actions, 2);

        SetButton(apply, "Update interface", true);
        SetButton(restore, "Restore original interface", false);
        actions.Controls.Add(apply);
        actions.Controls.Add(restore);
        // Pressing Enter starts an update rather than a restore.
        AcceptButton = apply;
        apply.Click += delegate { Run(false); };
        restore.Click += delegate { Run(true); };
    }

    private void AddLabel(TableLayoutPanel panelLayout, string label, int row, Font font, Color color) {
        // Row 2, the description, gets a larger bottom margin to separate it from the folder
        // section.
        var control = new Label {
            Text = label,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Font = font,
            ForeColor = color,
            Margin = new Padding(0, 0, 0, row == 2 ? 18 : 6),
        };
        panelLayout.Controls.Add(control, 0, row);
        panelLayout.SetColumnSpan(control, 2);
    }

    private void SetButton(Button button, string label, bool primary) {
        button.Text = label;
        button.AutoSize = true;
        button.Padding = new Padding(9, 3, 9, 3);
        button.Margin = new Padding(0, 0, 10, 0);
        // Text, size and margins are still set, but returning before FlatStyle keeps the system's
        // own button drawing.
        if (SystemInformation.HighContrast) {
            // Preserve the operating system's system-button contrast and colors.
            return;
        }

        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Color.FromArgb(81, 73, 87);
        button.BackColor = primary ? lavender : panel;
        button.ForeColor = primary ? canvas : text;
    }

    /// <summary>
    /// async void event handler: exceptions from Apply are caught and their messages shown, so none
    /// escape to the message loop. The folder text is read on the UI thread before Task.Run,
    /// because the worker thread must not touch controls.
    /// </summary>
    private async void Run(bool original) {
        var folder = location.Text.Trim();
        // Disabling the inputs stops a second run from starting inside this process; the mutex in
        // Main only guards against other processes.
        apply.Enabled = restore.Enabled = browse.Enabled = location.Enabled = false;
        status.Text = "Checking the installation…";
        try {
            // The await resumes on the UI thread, so the status can be set directly.
            status.Text = await Task.Run(() => InterfaceUpdate.Apply(folder, original));
        } catch (Exception error) {
            status.Text = error.Message;
        } finally {
            apply.Enabled = restore.Enabled = browse.Enabled = location.Enabled = true;
        }
        // Raises a name-change accessibility event so assistive tools can pick up the new status
        // text.
        AccessibilityNotifyClients(AccessibleEvents.NameChange, status.TabIndex);
    }
}
