/*
 * Checks tray rules that follow from the state and config files. These cover the icon choice and
 * the stages by which the tooltip is shortened. They also cover how config values are read, which
 * tray commands are left alone, and what a briefly missing state file does. Most cases write a
 * file and run one tick on a tray built once per test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class RuleTests : TrayTest
{
    [Fact]
    public void TrayIconFollowsAlertQuotaAndStatus()
    {
        SyvaTix tray = TrayWithState("{\"status\":\"Idle\"}");
        // Each pair is a state file and the name of the icon field the tray must show after one
        // tick. The alert case is listed first, and it expects the alert icon even though its
        // percent is high.
        var cases = new[]
        {
            new[] { "{\"alertLevel\":2,\"geminiPct\":90}", "iconAlert" },
            new[] { "{\"status\":\"Working\",\"geminiPct\":90,\"cloudPct\":50}", "iconCyan" },
            new[] { "{\"status\":\"Working\",\"geminiPct\":10,\"cloudPct\":60}", "iconOrange" },
            new[] { "{\"status\":\"Working\",\"geminiPct\":50}", "iconWorking" },
            new[] { "{\"status\":\"Idle\",\"geminiPct\":50}", "iconIdle" },
        };
        foreach (string[] c in cases)
        {
            WriteState(c[0]);
            Tick(tray);
            Assert.Same(Field<Icon>(tray, c[1]), Field<NotifyIcon>(tray, "trayIcon").Icon);
        }
    }

    [Fact]
    public void TooltipIsCutInStagesToAtMost63Characters()
    {
        SyvaTix tray = TrayWithState("{\"status\":\"Idle\"}");
        // The user name's length is chosen so that the tooltip needs each of the shortening stages
        // below.
        string user = new string('u', 40);
        var cases = new[]
        {
            // Without the "Obvobex: " prefix it fits.
            new[] { "{\"status\":\"Idle\",\"user\":\"" + user + "\"}", "Idle (CLI:Err) | " + user + " |" },
            // Then without the user, with the raw CLI status.
            new[] { "{\"status\":\"Idle\",\"user\":\"" + user + "u\",\"geminiPct\":80}", "Idle (Offline) |  G:\U0001F535" },
            // At last cut to 60 characters and an ellipsis.
            new[] { "{\"status\":\"" + new string('s', 70) + "\"}", new string('s', 60) + "..." },
        };
        foreach (string[] c in cases)
        {
            WriteState(c[0]);
            Tick(tray);
            Assert.Equal(c[1], Field<NotifyIcon>(tray, "trayIcon").Text);
            // This also keeps the expected strings themselves within the 63-character limit.
            Assert.True(c[1].Length <= 63);
        }
    }

    [Fact]
    public void ConfigPrefersNewKeysAndFixesBadValues()
    {
        // Both old and new key names are present, and the new ones win: 22 over 11 and 44 over 33.
        // An update frequency of 0 becomes 24, and an interval of 100 becomes a 250 ms timer.
        File.WriteAllText(ConfigPath, "{\"interval\":100,\"serverInterval\":11,\"heartbeatInterval\":22," +
            "\"deadServerCooldown\":33,\"failureRetryDelay\":44,\"updateCheckFrequency\":0}");
        SyvaTix tray = TrayWithState("{\"status\":\"Idle\"}");
        Assert.Equal(22, tray.HeartbeatInterval);
        Assert.Equal(44, tray.FailureRetryDelay);
        Assert.Equal(24, tray.UpdateCheckFrequency);
        Assert.Equal(250, Field<Timer>(tray, "timer").Interval);
    }

    [Fact]
    public void UnknownOrMalformedTrayCommandsStay()
    {
        SyvaTix tray = TrayWithState("{\"status\":\"Idle\"}");
        foreach (string content in new[] { "{\"command\":\"dance\"}", "{not json" })
        {
            File.WriteAllText(TrayCmdPath, content);
            Call(tray, "CheckServerCommands");
            // Neither an unknown command nor unparsable text is consumed, and the file keeps its
            // content.
            Assert.Equal(content, File.ReadAllText(TrayCmdPath));
        }
    }

    [Fact]
    public void MissingStateFileWithinGraceKeepsTheMenu()
    {
        SyvaTix tray = TrayWithState("{\"status\":\"Idle\"}");
        // The file is deleted right after a good read, so the next tick falls within the grace
        // period.
        File.Delete(StatePath);
        Tick(tray);
        Assert.Equal("Status: Idle", Text(tray, "statusItem"));
        // No start attempt was made, since the field still holds its initial value.
        Assert.Equal(DateTime.MinValue, Field<DateTime>(tray, "lastStartAttempt"));
    }
}
