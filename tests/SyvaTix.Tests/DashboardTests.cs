/*
 * Checks the dashboard both through the tray's menu and as a window built directly, reading its
 * private controls by reflection. The first test opens the Tasks tab from the menu, then uses the
 * quota handler to switch the same window to the Quota tab. The second test feeds RefreshState a
 * good, a missing and a broken state file in turn.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class DashboardTests : TrayTest
{
    const string State = "{\"status\":\"Idle\",\"workspaces\":[{\"name\":\"alpha\",\"status\":\"Active\"},{\"name\":\"gamma\",\"status\":\"Idle\"},\"skipped\"]," +
        "\"geminiPct\":80,\"geminiRefresh\":\"2030-01-01T10:00:00Z\",\"cloudPct\":35}";

    [Fact]
    public void MenuOpensTasksAndTheQuotaEntrySwitchesTheSameWindow()
    {
        string root = Path.Combine(Path.GetTempPath(), App + "_root");
        // Only alpha gets a folder, so alpha's row shows a path and gamma's folder cell stays
        // empty.
        Directory.CreateDirectory(Path.Combine(root, "alpha"));
        // Backslashes are doubled so that a Windows path stays valid inside the JSON string.
        File.WriteAllText(ConfigPath, "{\"obvobexVisionRootFolder\":\"" + root.Replace("\\", "\\\\") + "\"}");
        SyvaTix tray = TrayWithState(State);

        Item(tray, "Dashboard...").PerformClick();
        var window = Field<DashboardWindow>(tray, "dashboardWindow");
        Assert.True(window.Visible);
        Assert.Equal("Antares - Dashboard", window.Text);
        Assert.Same(Field<TabPage>(window, "tabTasks"), Field<TabControl>(window, "tabs").SelectedTab);
        Assert.Contains(root, Field<Label>(window, "lblRoot").Text);
        var rows = Field<ListView>(window, "lstWorkspaces").Items;
        // The state has three workspace entries, but the bare string is not an object and makes no
        // row.
        Assert.Equal(2, rows.Count);
        Assert.Equal(new[] { "alpha", "Active", Path.Combine(root, "alpha") }, new[] { rows[0].SubItems[0].Text, rows[0].SubItems[1].Text, rows[0].SubItems[2].Text });
        Assert.Equal(new[] { "gamma", "Idle", "" }, new[] { rows[1].SubItems[0].Text, rows[1].SubItems[1].Text, rows[1].SubItems[2].Text });

        Call(tray, "OnShowDashboardQuota", null, EventArgs.Empty);
        Assert.Same(window, Field<DashboardWindow>(tray, "dashboardWindow"));
        Assert.Same(Field<TabPage>(window, "tabQuota"), Field<TabControl>(window, "tabs").SelectedTab);
        string quota = Field<Label>(window, "lblQuota").Text;
        // The expected time goes through ToLocalTime just as the window's does, so the check holds
        // in any time zone.
        Assert.Contains("Gemini: 80% remaining, refreshes " + new DateTime(2030, 1, 1, 10, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), quota);
        // The state has no refresh key for this line, so it shows N/A.
        Assert.Contains("Claude: 35% remaining, refreshes N/A", quota);
        Directory.Delete(root, true);
    }

    [Fact]
    public void MissingOrBrokenStateLeavesTheWindowAsItWas()
    {
        var window = new DashboardWindow("");
        try
        {
            WriteState(State);
            window.RefreshState(StatePath);
            File.Delete(StatePath);
            window.RefreshState(StatePath);
            WriteState("{not json");
            window.RefreshState(StatePath);
            // These are still the two rows and the quota text from the first good read.
            Assert.Equal(2, Field<ListView>(window, "lstWorkspaces").Items.Count);
            Assert.Contains("Gemini: 80%", Field<Label>(window, "lblQuota").Text);
        }
        finally
        {
            window.Dispose();
        }
    }
}
