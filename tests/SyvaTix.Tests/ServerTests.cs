using System;
using System.IO;
using Xunit;

/// <summary>Runs the tray against the stand-ins in stubs/, which must be on PATH.</summary>
public class ServerTests : TrayTest
{
    static bool Listening(SyvaTix tray)
    {
        return (bool)Call(tray, "IsServerPortListening");
    }

    /// <summary>With no state file and nothing on the port, the tray starts the server itself.</summary>
    SyvaTix TrayWithStartedServer()
    {
        SyvaTix tray = NewTray();
        Assert.True(WaitFor(() => { Tick(tray); return Text(tray, "statusItem") == "Status: Idle"; }, 20), Text(tray, "statusItem"));
        return tray;
    }

    void ShutDown(SyvaTix tray)
    {
        tray.OnShutdownServer(null, null);
        Assert.True(WaitFor(() => !Listening(tray) && !File.Exists(StatePath), 10));
    }

    [Fact]
    public void TrayStartsTheServerWhenOfflineAndShowsItsState()
    {
        SyvaTix tray = TrayWithStartedServer();
        try
        {
            Assert.Equal("User: " + Environment.UserName, Text(tray, "userItem"));
            Assert.Equal("Manager: Running", Text(tray, "managerStatusItem"));
            Assert.StartsWith("Obvobex Server v", Text(tray, "serverVersionItem"));
            Assert.True(Listening(tray));
        }
        finally
        {
            ShutDown(tray);
        }
    }

    [Fact]
    public void ShutdownStopsTheServerAndTheTrayDoesNotStartItAgain()
    {
        SyvaTix tray = TrayWithStartedServer();
        ShutDown(tray);
        // Past the absent-file grace period and the start cooldown.
        SetField(tray, "fileAbsentSince", DateTime.Now.AddMinutes(-5));
        SetField(tray, "lastStartAttempt", DateTime.MinValue);
        Tick(tray);
        System.Threading.Thread.Sleep(1500);
        Tick(tray);
        Assert.Equal("Status: Server Offline", Text(tray, "statusItem"));
        Assert.False(Listening(tray));
        Assert.False(File.Exists(StatePath));
    }

    [Fact]
    public void ReloadCopiesTheExtensionAndRegistersIt()
    {
        string home = Path.Combine(Path.GetTempPath(), App + "_home");
        string source = Path.Combine(home, ".obvobex", "extension");
        string extensions = Path.Combine(home, ".antigravity", "extensions");
        // A second IDE folder whose registry is empty: the reload must leave it a one-element array.
        string emptyExtensions = Path.Combine(home, "appdata", "Antigravity", "extensions");
        Directory.CreateDirectory(source);
        Directory.CreateDirectory(extensions);
        Directory.CreateDirectory(emptyExtensions);
        File.WriteAllText(Path.Combine(source, "package.json"), "{\"name\":\"bridge\",\"version\":\"9.8.7\"}");
        File.WriteAllText(Path.Combine(extensions, "extensions.json"), "[{\"identifier\":{\"id\":\"other.ext\"},\"version\":\"1.0.0\"}]");
        File.WriteAllText(Path.Combine(emptyExtensions, "extensions.json"), "[]");
        // Links to nothing fail to copy, and their errors must not fill PowerShell's error pipe.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sh", "-c \"for i in $(seq 1000); do ln -s missing broken$i; done\"")
            { WorkingDirectory = source, UseShellExecute = false }).WaitForExit();
        Environment.SetEnvironmentVariable("USERPROFILE", home);
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(home, "appdata"));
        try
        {
            SyvaTix tray = TrayWithState("{\"status\":\"Idle\"}");
            // A failed reload shows a modal box, so it runs apart and gets a time limit.
            Assert.True(System.Threading.Tasks.Task.Run(() => tray.ReloadIdeExtension()).Wait(TimeSpan.FromSeconds(90)));
            Assert.True(File.Exists(Path.Combine(extensions, "obvobex.obvobex-bridge-9.8.7", "package.json")));
            string registry = File.ReadAllText(Path.Combine(extensions, "extensions.json"));
            Assert.StartsWith("[", registry);
            Assert.Contains("\"id\":\"other.ext\"", registry);
            Assert.Contains("\"relativeLocation\":\"obvobex.obvobex-bridge-9.8.7\"", registry);
            Assert.StartsWith("[{", File.ReadAllText(Path.Combine(emptyExtensions, "extensions.json")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("USERPROFILE", null);
            Environment.SetEnvironmentVariable("APPDATA", null);
            Directory.Delete(home, true);
        }
    }
}
