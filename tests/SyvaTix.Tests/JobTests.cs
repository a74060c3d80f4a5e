/*
 * Drives a tray through its state file, menu clicks, settings window and command files, then
 * checks what reaches the menu, the config and the server command file. Most tests start from
 * TrayWithState, so a fresh state file is read once and no server is started. The last test runs
 * the built tray executable as a process of its own, so that its exit code can be read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class JobTests : TrayTest
{
    [Fact]
    public void StateFileFillsTheMenu()
    {
        // Two days and an hour ahead keeps the remaining time above two whole days while the test
        // runs, which matches the "(2d)" expected below.
        string refresh = DateTime.UtcNow.AddDays(2).AddHours(1).ToString("o");
        SyvaTix tray = TrayWithState("{\"status\":\"Working\",\"user\":\"ann\",\"cliStatus\":\"Connected\",\"cliDetail\":\"v2\"," +
            "\"managerStatus\":\"Running\",\"workerStatus\":\"Ready\",\"geminiPct\":80,\"geminiRefresh\":\"" + refresh + "\"," +
            "\"cloudPct\":35,\"cloudRefresh\":\"" + refresh + "\",\"workspaces\":[{\"name\":\"alpha\",\"status\":\"Active\"},{\"name\":\"beta\",\"status\":\"Idle\"}]}");
        Assert.Equal("Status: Working", Text(tray, "statusItem"));
        Assert.Equal("User: ann", Text(tray, "userItem"));
        Assert.Equal("Quota: Gemini:80% (2d)  Claude:35% (2d)", Text(tray, "quotaItem"));
        Assert.Equal("CLI: Connected (v2)", Text(tray, "cliStatusItem"));
        Assert.Equal("Manager: Running", Text(tray, "managerStatusItem"));
        Assert.Equal("Worker (MCP): Ready", Text(tray, "workerStatusItem"));
        MenuItem workspaces = Field<MenuItem>(tray, "workspacesMenu");
        // Only alpha has the status Active, hence the count of one.
        Assert.Equal("Workspaces  (1 active)", workspaces.Text);
        // Active and idle workspaces get different leading marks.
        Assert.Equal(new[] { "* alpha  (Active)", "o beta  (Idle)" }, new[] { workspaces.MenuItems[0].Text, workspaces.MenuItems[1].Text });
    }

    [Fact]
    public void StaleStateFileShowsOffline()
    {
        SyvaTix tray = TrayWithState("{\"status\":\"Idle\"}");
        // Backdating the state file by 90 seconds makes the next tick treat it as stale.
        File.SetLastWriteTime(StatePath, DateTime.Now.AddSeconds(-90));
        // A start attempt just made keeps this test from starting a server.
        SetField(tray, "lastStartAttempt", DateTime.Now);
        Tick(tray);
        Assert.Equal("Status: Server Offline", Text(tray, "statusItem"));
        // The offline state also switches the tray icon to its alert icon.
        Assert.Same(Field<System.Drawing.Icon>(tray, "iconAlert"), Field<NotifyIcon>(tray, "trayIcon").Icon);
    }

    [Fact]
    public void RefreshRateSetsTimerSavesAndTellsTheServer()
    {
        SyvaTix tray = TrayWithState("{\"status\":\"Idle\"}");
        Item(tray, "2s").PerformClick();
        Assert.Equal(2000, Field<Timer>(tray, "timer").Interval);
        foreach (MenuItem item in Field<MenuItem>(tray, "pollingMenu").MenuItems)
        {
            // Only the chosen interval is checked in the polling submenu.
            Assert.Equal(item.Text == "2s", item.Checked);
        }
        Assert.Contains("\"interval\":2000", File.ReadAllText(ConfigPath));
        // The server command file must hold exactly this text, spacing included.
        Assert.Equal("{\"command\":\"set-interval\", \"value\":2000}", File.ReadAllText(ServerCmdPath));
    }

    [Fact]
    public void MenuWritesServerCommands()
    {
        SyvaTix tray = TrayWithState("{\"status\":\"Idle\"}");
        Item(tray, "Rediscover").PerformClick();
        Assert.Equal("{\"command\":\"rediscover\"}", File.ReadAllText(ServerCmdPath));
        Item(tray, "Check for Updates...").PerformClick();
        Assert.Equal("{\"command\":\"check-update\"}", File.ReadAllText(ServerCmdPath));
        // Set beforehand, so the check below shows that the restart clears it.
        SetField(tray, "serverShutdownRequested", true);
        Item(tray, "Restart Obvobex Server").PerformClick();
        Assert.Equal("{\"command\":\"restart-server\"}", File.ReadAllText(ServerCmdPath));
        Assert.False(Field<bool>(tray, "serverShutdownRequested"));
    }

    [Fact]
    public void SavedSettingsReachTheConfigAndANewTray()
    {
        SyvaTix tray = TrayWithState("{\"status\":\"Idle\"}");
        Item(tray, "Settings...").PerformClick();
        var window = Field<SettingsWindow>(tray, "settingsWindow");
        Field<CheckBox>(window, "chkServerConsole").Checked = true;
        Field<ComboBox>(window, "cmbLogLevel").SelectedItem = "Verbose";
        Field<NumericUpDown>(window, "numServerInterval").Value = 45;
        Field<ComboBox>(window, "cmbIdentityPriority").SelectedItem = "CLI First";
        Field<TextBox>(window, "txtAntaresVisionRootFolder").Text = "/dev/root";
        Button save = null;
        // The save button is found by its text among the controls of the window's first child.
        foreach (Control control in window.Controls[0].Controls)
        {
            if (control.Text == "SAVE SETTINGS") save = (Button)control;
        }
        save.PerformClick();
        // Saving both closes and disposes the window.
        Assert.True(window.IsDisposed);
        Assert.Contains("\"heartbeatInterval\":45", File.ReadAllText(ConfigPath));

        // A second tray reads the same config file, so the values must have been written out, not
        // only held in memory.
        SyvaTix again = NewTray();
        Assert.True(again.ShowServerConsole);
        Assert.Equal("Verbose", again.LogLevel);
        Assert.Equal(45, again.HeartbeatInterval);
        // The "CLI First" choice is stored as cli_manager.
        Assert.Equal("cli_manager", again.IdentitySourcePriority);
        Assert.Equal("/dev/root", again.ObvobexVisionRootFolder);
    }

    [Fact]
    public void BalloonCommandIsConsumed()
    {
        SyvaTix tray = TrayWithState("{\"status\":\"Idle\"}");
        File.WriteAllText(TrayCmdPath, "{\"command\":\"balloon\",\"title\":\"T\",\"message\":\"M\"}");
        Call(tray, "CheckServerCommands");
        // Once the command is handled, its file is deleted.
        Assert.False(File.Exists(TrayCmdPath));
    }

    [Fact]
    public void UpdateTrayCommandEndsTheTrayWithCode99()
    {
        WriteState("{\"status\":\"Idle\"}");
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyvaTix.exe") + "\"") { UseShellExecute = false };
        using (Process tray = Process.Start(psi))
        {
            try
            {
                // Gives the new process two seconds to start before it is sent the command.
                System.Threading.Thread.Sleep(2000);
                File.WriteAllText(TrayCmdPath, "{\"command\":\"update-tray\",\"targetVersion\":\"9.9.9\"}");
                Assert.True(tray.WaitForExit(15000));
                // The update-tray command makes the tray exit with code 99 and delete the command
                // file.
                Assert.Equal(99, tray.ExitCode);
                Assert.False(File.Exists(TrayCmdPath));
            }
            finally
            {
                // Kills the process if it is still running, so a failed check leaves none behind.
                if (!tray.HasExited) tray.Kill();
            }
        }
    }
}
