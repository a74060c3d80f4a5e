/*
 * Base class for the tray tests: it names each test class's files, builds trays and cleans them
 * up, and reaches private fields and methods by reflection. xUnit builds a new instance for each
 * test, so the file deletion in the constructor runs before each test and Dispose runs after it.
 * Trays built through NewTray are recorded so that Dispose can stop and release them. Item
 * searches the tray menu by text, Tick runs one state update, and WaitFor polls a condition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The trays share one X display and the temp folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Gives each test class its own OBVOBEX_APP, so the state, command and config files are its own,
/// and deletes them around each test. Private members of the tray are reached by reflection.
/// </summary>
public abstract class TrayTest : IDisposable
{
    protected readonly string App, StatePath, ServerCmdPath, TrayCmdPath, ConfigPath;
    readonly List<SyvaTix> trays = new List<SyvaTix>();

    protected TrayTest()
    {
        // For example test_RuleTests for RuleTests, and this name then goes into every path below.
        App = "test_" + GetType().Name;
        // Set before any tray is built, so that each tray uses this class's file names.
        Environment.SetEnvironmentVariable("OBVOBEX_APP", App);
        string identity = Environment.UserName + "_" + App;
        StatePath = Path.Combine(Path.GetTempPath(), "syvatix_state_" + identity + ".json");
        ServerCmdPath = Path.Combine(Path.GetTempPath(), "obvobex_server_cmd_" + identity + ".json");
        TrayCmdPath = Path.Combine(Path.GetTempPath(), "syvatix_cmd_" + identity + ".json");
        // The config sits beside the test binary rather than in the temp folder, and it is keyed
        // by the app name only.
        ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syvatix_config_" + App + ".json");
        // Clears files left by an earlier test, so each test starts with none.
        DeleteFiles();
    }

    public void Dispose()
    {
        foreach (SyvaTix tray in trays)
        {
            // The timer is stopped first, so no tick runs while the tray is taken down or after
            // its files are deleted.
            Field<System.Windows.Forms.Timer>(tray, "timer").Stop();
            Field<NotifyIcon>(tray, "trayIcon").Visible = false;
            // The ?. operator skips windows that were never opened.
            Field<Form>(tray, "dashboardWindow")?.Dispose();
            Field<Form>(tray, "settingsWindow")?.Dispose();
            tray.Dispose();
        }
        DeleteFiles();
    }

    void DeleteFiles()
    {
        foreach (string path in new[] { StatePath, ServerCmdPath, TrayCmdPath, ConfigPath })
        {
            // File.Delete does nothing for a path that does not exist, so files that are already
            // absent cause no error.
            File.Delete(path);
        }
    }

    protected SyvaTix NewTray()
    {
        var tray = new SyvaTix();
        trays.Add(tray);
        return tray;
    }

    /// <summary>A tray that reads a fresh state file, so it starts no server.</summary>
    protected SyvaTix TrayWithState(string json)
    {
        WriteState(json);
        var tray = NewTray();
        // One tick reads the fresh state file right away.
        Tick(tray);
        return tray;
    }

    protected void WriteState(string json)
    {
        File.WriteAllText(StatePath, json);
    }

    protected static void Tick(SyvaTix tray)
    {
        Call(tray, "UpdateState");
    }

    protected static T Field<T>(object target, string name)
    {
        // Finds only non-public instance fields declared on the object's own class. An unknown
        // name makes GetField return null, and this line then throws.
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    protected static void SetField(object target, string name, object value)
    {
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    protected static object Call(object target, string name, params object[] args)
    {
        // Arguments pass through as given, so event handlers are called with (null,
        // EventArgs.Empty). An exception in the called method arrives wrapped in
        // TargetInvocationException.
        return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
    }

    protected static string Text(SyvaTix tray, string menuItemField)
    {
        return Field<MenuItem>(tray, menuItemField).Text;
    }

    protected static MenuItem Item(Menu menu, string text)
    {
        // Depth-first search: each item is checked, then its submenu, and the first match in menu
        // order is returned, or null if there is none.
        foreach (MenuItem item in menu.MenuItems)
        {
            if (item.Text == text) return item;
            MenuItem found = Item(item, text);
            if (found != null) return found;
        }
        return null;
    }

    protected static MenuItem Item(SyvaTix tray, string text)
    {
        return Item(Field<ContextMenu>(tray, "trayMenu"), text);
    }

    protected static bool WaitFor(Func<bool> condition, int seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        // The condition is tested before the deadline, every 200 ms, so a condition that turns
        // true at the last poll still counts.
        while (!condition())
        {
            if (DateTime.Now > end) return false;
            Thread.Sleep(200);
        }
        return true;
    }

    protected static string CommLogPath(SyvaTix tray)
    {
        return (string)Call(tray, "GetCommLogPath");
    }
}
