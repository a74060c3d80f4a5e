/*
 * Builds a fixed-size settings dialog that copies the parent's current configuration into input
 * controls and hands the edited values back in one call. The constructor takes window chrome from
 * the parent and then calls BuildUI. BuildUI places every control at absolute coordinates in two
 * columns, using running vertical cursors that the helper methods advance by ref. Each editing
 * control is held in a field so the Save handler can read them all, pass them to
 * parent.UpdateSettings and close. The reload and shutdown buttons act on the parent at once,
 * without going through Save.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

public class SettingsWindow : Form
{
    /// <summary>
    /// The owning window: it supplies the icon and initial values, and receives the save, reload
    /// and shutdown calls.
    /// </summary>
    SyvaTix parent;
    CheckBox chkServerConsole;
    ComboBox cmbLogLevel;
    NumericUpDown numServerInterval;
    NumericUpDown numDeadCooldown;
    NumericUpDown numUpdateFrequency;
    NumericUpDown numIdleHeartbeatInterval;
    NumericUpDown numDormantHeartbeatInterval;
    NumericUpDown numIdleThreshold;
    NumericUpDown numDormantThreshold;
    NumericUpDown numTrayUpdateInterval;
    NumericUpDown numMcpBridgeInterval;
    NumericUpDown numIdentityWatcherInterval;
    NumericUpDown numQuotaFetchInterval;
    ComboBox cmbIdentityPriority;
    TextBox txtAntaresVisionRootFolder;

    // Modern Dark SaaS Theme Colors
    internal static readonly Color BG = Color.FromArgb(18, 20, 30);
    internal static readonly Color PanelBG = Color.FromArgb(26, 29, 41);
    static readonly Color PanelBorder = Color.FromArgb(40, 44, 60);
    internal static readonly Color TextMain = Color.FromArgb(226, 232, 240);
    internal static readonly Color TextMuted = Color.FromArgb(148, 163, 184);
    static readonly Color AccentBlue = Color.FromArgb(59, 130, 246);

    /// <summary>
    /// parent must be non-null, because its Icon is read here and its setting values are read in
    /// BuildUI.
    /// </summary>
    public SettingsWindow(SyvaTix parent)
    {
        this.parent = parent;
        this.Text = "Antares - System Settings";
        Size = new System.Drawing.Size(1240, 880);
        Icon = parent.Icon;
        this.BackColor = BG;
        this.ForeColor = TextMain;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        this.Font = new System.Drawing.Font("Segoe UI", 9);

        BuildUI();
    }

    void BuildUI()
    {
        // Only the docked Save button is affected by the 25 padding; every other control is
        // positioned absolutely and ignores it.
        Panel outerPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(25) };
        this.Controls.Add(outerPanel);

        Label lblTitle = new Label
        {
            Text = "SYSTEM CONFIGURATION",
            Top = 20,
            Left = 25,
            Font = new System.Drawing.Font("Segoe UI", 12, FontStyle.Bold),
            ForeColor = TextMain,
            AutoSize = true
        };
        outerPanel.Controls.Add(lblTitle);

        // The left column uses x 30 and the right column x 650, each with its own cursor so they
        // stack independently. For example, yLeft goes from 70 to 95 after the first header, to
        // 135 after the checkbox, and to 160 after the next header.
        int yLeft = 70;
        int yRight = 70;

        // --- DISPLAY POSITIONS (Left) ---
        outerPanel.Controls.Add(CreateSectionHeader("DISPLAY & WINDOWS", 30, ref yLeft));
        // The checkbox is placed by hand rather than through AddLabelAndControl because its text
        // serves as its own label, and it takes a 40-pixel row.
        chkServerConsole = CreateCheckBox("Show server console window", parent.ShowServerConsole);
        chkServerConsole.Top = yLeft; chkServerConsole.Left = 30; outerPanel.Controls.Add(chkServerConsole); yLeft += 40;

        // --- HEARTBEAT FREQUENCIES (Left) ---
        outerPanel.Controls.Add(CreateSectionHeader("NETWORK & SYNCHRONIZATION TIMINGS", 30, ref yLeft));
        // Each stored value must fall within the range given to CreateNumeric, for example 5 to
        // 300 for the heartbeat, or building the control fails.
        AddLabelAndControl(outerPanel, "Heartbeat Frequency (seconds):", numServerInterval = CreateNumeric(parent.HeartbeatInterval, 5, 300), 30, ref yLeft);
        AddLabelAndControl(outerPanel, "Idle Heartbeat Frequency (seconds):", numIdleHeartbeatInterval = CreateNumeric(parent.IdleHeartbeatInterval, 10, 1200), 30, ref yLeft);
        AddLabelAndControl(outerPanel, "Dormant Heartbeat Frequency (seconds):", numDormantHeartbeatInterval = CreateNumeric(parent.DormantHeartbeatInterval, 30, 3600), 30, ref yLeft);
        AddLabelAndControl(outerPanel, "Failure Retry Delay (seconds):", numDeadCooldown = CreateNumeric(parent.FailureRetryDelay, 30, 3600), 30, ref yLeft);
        AddLabelAndControl(outerPanel, "Update Check Frequency (hours):", numUpdateFrequency = CreateNumeric(parent.UpdateCheckFrequency, 1, 720), 30, ref yLeft);

        outerPanel.Controls.Add(CreateSectionHeader("ADAPTIVE ACTIVITY THRESHOLDS", 30, ref yLeft));
        AddLabelAndControl(outerPanel, "Idle Inactivity Threshold (seconds):", numIdleThreshold = CreateNumeric(parent.IdleThreshold, 10, 3600), 30, ref yLeft);
        AddLabelAndControl(outerPanel, "Dormant Inactivity Threshold (seconds):", numDormantThreshold = CreateNumeric(parent.DormantThreshold, 60, 10800), 30, ref yLeft);

        // --- MONITORING INTERVALS (Right Column) ---
        outerPanel.Controls.Add(CreateSectionHeader("INTERNAL MONITOR & UPDATE INTERVALS", 650, ref yRight));
        // AddLabelAndControl puts right-column controls at 650 + 430 = 1080, which is why the
        // combo boxes below are given Left 1080 by hand so they line up.
        AddLabelAndControl(outerPanel, "Tray UI Refresh Rate (seconds):", numTrayUpdateInterval = CreateNumeric(parent.TrayUpdateInterval, 1, 30), 650, ref yRight);
        AddLabelAndControl(outerPanel, "MCP Bridge File Scan Rate (seconds):", numMcpBridgeInterval = CreateNumeric(parent.McpBridgeInterval, 2, 120), 650, ref yRight);
        AddLabelAndControl(outerPanel, "Identity Watcher Scan Rate (seconds):", numIdentityWatcherInterval = CreateNumeric(parent.IdentityWatcherInterval, 1, 60), 650, ref yRight);
        AddLabelAndControl(outerPanel, "Quota Fetch Frequency (seconds):", numQuotaFetchInterval = CreateNumeric(parent.QuotaFetchInterval, 5, 300), 650, ref yRight);

        // --- LOGGING & SYSTEM INFO (Right Column) ---
        outerPanel.Controls.Add(CreateSectionHeader("SYSTEM & LOGGING", 650, ref yRight));
        Label lblLog = new Label { Text = "Output Verbosity Level:", Top = yRight, Left = 650, AutoSize = true, ForeColor = TextMuted };
        outerPanel.Controls.Add(lblLog);
        // The -3 offset matches the one AddLabelAndControl uses, so the box lines up with the
        // label text.
        cmbLogLevel = new ComboBox { Top = yRight - 3, Left = 1080, Width = 100, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = PanelBG, ForeColor = TextMain, FlatStyle = FlatStyle.Flat };
        cmbLogLevel.Items.AddRange(new string[] { "Quiet", "Normal", "Verbose", "Debug" });
        // Selection works by equality with one of the four strings, so LogLevel must match an
        // entry exactly, such as "Verbose".
        cmbLogLevel.SelectedItem = parent.LogLevel;
        outerPanel.Controls.Add(cmbLogLevel);
        yRight += 45;

        Label lblRoot = new Label { Text = "Dev Root Folder (workspaces & Vision):", Top = yRight, Left = 650, AutoSize = true, ForeColor = TextMuted };
        outerPanel.Controls.Add(lblRoot);
        // Left 850 plus width 330 ends at 1180, the same right edge as the 100-wide controls at
        // 1080.
        txtAntaresVisionRootFolder = new TextBox { Top = yRight - 3, Left = 850, Width = 330, BackColor = PanelBG, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle, Text = parent.ObvobexVisionRootFolder };
        outerPanel.Controls.Add(txtAntaresVisionRootFolder);
        yRight += 45;

        // --- IDENTITY CONTROLS (Right Column) ---
        outerPanel.Controls.Add(CreateSectionHeader("IDENTITY SOURCE PRIORITY", 650, ref yRight));
        Label lblPriority = new Label { Text = "User Identity Source Order:", Top = yRight, Left = 650, AutoSize = true, ForeColor = TextMuted };
        outerPanel.Controls.Add(lblPriority);
        cmbIdentityPriority = new ComboBox { Top = yRight - 3, Left = 1080, Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = PanelBG, ForeColor = TextMain, FlatStyle = FlatStyle.Flat };
        cmbIdentityPriority.Items.AddRange(new string[] { "Manager First", "CLI First" });
        // Only "cli_manager" shows as CLI First; any other stored value shows Manager First, and
        // saving afterwards writes "manager_cli".
        cmbIdentityPriority.SelectedItem = parent.IdentitySourcePriority == "cli_manager" ? "CLI First" : "Manager First";
        outerPanel.Controls.Add(cmbIdentityPriority);
        yRight += 45;

        // --- IDE INTEGRATION (Right Column) ---
        outerPanel.Controls.Add(CreateSectionHeader("IDE INTEGRATION", 650, ref yRight));
        // This button shares its row with the shutdown button (both use the current yRight), at x
        // 650 and x 910.
        Button btnReloadIde = new Button { Text = "RELOAD IDE EXTENSION", Top = yRight, Left = 650, Width = 240, Height = 35, FlatStyle = FlatStyle.Flat, BackColor = PanelBG, ForeColor = TextMain, Font = new System.Drawing.Font("Segoe UI", 9, FontStyle.Bold), Cursor = Cursors.Hand };
        btnReloadIde.FlatAppearance.BorderColor = PanelBorder;
        btnReloadIde.FlatAppearance.MouseOverBackColor = Color.FromArgb(55, 60, 80);
        // The reload runs at once and the dialog stays open, so any unsaved edits remain in the
        // controls.
        btnReloadIde.Click += (s, e) => parent.ReloadIdeExtension();
        outerPanel.Controls.Add(btnReloadIde);

        Button btnShutdown = new Button
        {
            Text = "SHUTDOWN ANTARES SERVER",
            Top = yRight,
            Left = 910,
            Width = 240,
            Height = 35,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 20, 20),
            ForeColor = Color.FromArgb(255, 100, 100),
            Font = new System.Drawing.Font("Segoe UI", 9, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnShutdown.FlatAppearance.BorderColor = Color.FromArgb(80, 40, 40);
        btnShutdown.FlatAppearance.MouseOverBackColor = Color.FromArgb(80, 30, 30);
        // Shutdown runs only when the user answers Yes. The dialog then closes without calling
        // UpdateSettings, so any unsaved edits are discarded.
        btnShutdown.Click += (s, e) =>
        {
            if (MessageBox.Show("Are you sure you want to shutdown the background Antares Server?\n\nThis will stop all synchronization and worker reporting until you manually restart it from the tray menu.", "Confirm Shutdown", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
            {
                // Null sender and event args are passed because this invokes the handler as a
                // direct call, not from a real event.
                parent.OnShutdownServer(null, null);
                this.Close();
            }
        };
        outerPanel.Controls.Add(btnShutdown);
        yRight += 55;

        // --- SAVE BUTTON (Docked to Bottom) ---
        Button btnSave = new Button
        {
            Text = "SAVE SETTINGS",
            Dock = DockStyle.Bottom,
            Height = 50,
            FlatStyle = FlatStyle.Flat,
            BackColor = AccentBlue,
            ForeColor = Color.White,
            Font = new System.Drawing.Font("Segoe UI", 10, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnSave.FlatAppearance.BorderSize = 0;
        // Saving reads every control, converts it to the stored form and pushes everything to the
        // parent in one call.
        btnSave.Click += (s, e) =>
        {
            // This reverses the mapping used when loading, turning display text back into the
            // stored code.
            string priorityVal = cmbIdentityPriority.SelectedItem.ToString() == "CLI First" ? "cli_manager" : "manager_cli";
            // The arguments are positional and must follow UpdateSettings' parameter order, which
            // differs from the on-screen order; the failure retry delay comes second among the
            // numbers. Casting the decimals to int loses nothing, because DecimalPlaces stays at
            // its default of 0.
            parent.UpdateSettings(
                chkServerConsole.Checked,
                cmbLogLevel.SelectedItem.ToString(),
                (int)numServerInterval.Value,
                (int)numDeadCooldown.Value,
                (int)numUpdateFrequency.Value,
                (int)numIdleHeartbeatInterval.Value,
                (int)numDormantHeartbeatInterval.Value,
                (int)numIdleThreshold.Value,
                (int)numDormantThreshold.Value,
                (int)numTrayUpdateInterval.Value,
                (int)numMcpBridgeInterval.Value,
                (int)numIdentityWatcherInterval.Value,
                (int)numQuotaFetchInterval.Value,
                priorityVal,
                txtAntaresVisionRootFolder.Text
            );
            // Closing right after saving leaves the numeric ranges as the only validation applied.
            this.Close();
        };
        // The Save button is docked to the bottom edge inside the padded outer panel rather than
        // placed by coordinates.
        outerPanel.Controls.Add(btnSave);
    }

    /// <summary>
    /// Lays out one row: the label at x, the control 430 pixels to the right with width 100, and
    /// the control raised 3 pixels to align with the label text. The shared cursor then moves down
    /// 35. For example, y = 160 puts the label at 160 and the control at 157, leaving y at 195.
    /// </summary>
    void AddLabelAndControl(Panel panel, string labelText, Control control, int x, ref int y)
    {
        Label lbl = new Label { Text = labelText, Top = y, Left = x, Width = 400, AutoSize = true, ForeColor = TextMuted };
        panel.Controls.Add(lbl);
        control.Top = y - 3;
        control.Left = x + 430;
        control.Width = 100;
        panel.Controls.Add(control);
        y += 35;
    }

    /// <summary>
    /// Returns the label without adding it, so the caller adds it to the panel. The header sits 10
    /// pixels left of its rows, and the cursor moves down 25 so the first row starts below it.
    /// </summary>
    Label CreateSectionHeader(string text, int x, ref int y)
    {
        Label h = new Label { Text = text, Font = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = AccentBlue, Top = y, Left = x - 10, Width = 500, AutoSize = true };
        y += 25;
        return h;
    }

    /// <summary>
    /// Minimum and Maximum are set before Value in the initializer because NumericUpDown throws
    /// ArgumentOutOfRangeException for a Value outside its current range. The default range of 0 to
    /// 100 would reject values like 3600, and val must still lie between min and max.
    /// </summary>
    NumericUpDown CreateNumeric(int val, int min, int max)
    {
        return new NumericUpDown
        {
            Width = 100,
            Minimum = min,
            Maximum = max,
            Value = val,
            BackColor = PanelBG,
            ForeColor = TextMain,
            BorderStyle = BorderStyle.FixedSingle,
            TextAlign = HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// The checkbox is returned unpositioned, so the caller sets Top and Left and adds it to a
    /// panel.
    /// </summary>
    CheckBox CreateCheckBox(string text, bool chk)
    {
        return new CheckBox
        {
            Text = text,
            Checked = chk,
            AutoSize = true,
            ForeColor = TextMain,
            FlatStyle = FlatStyle.Flat
        };
    }
}
