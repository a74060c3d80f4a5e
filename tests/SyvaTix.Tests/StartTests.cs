using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class StartTests : TrayTest
{
    [Fact]
    public void TrayStartsAndLogsItsStart()
    {
        WriteState("{\"status\":\"Idle\"}");
        string log = CommLogPath(NewTray());
        // Another tray is built only to learn the log path; the line must be the one just written.
        long before = new FileInfo(log).Length;
        NewTray();
        string added;
        using (var fs = File.OpenRead(log))
        {
            fs.Seek(before, SeekOrigin.Begin);
            added = new StreamReader(fs).ReadToEnd();
        }
        Assert.Contains("[Tray] Tray initialized. Config: ConsoleServer=False, Log=Normal", added);
    }

    [Fact]
    public void TrayForAnAppStartsBesideTheUsersOwnTray()
    {
        WriteState("{\"status\":\"Idle\"}");
        // The mutex that the user's tray without an app name holds.
        using (new Mutex(true, "Global\\SyvaTix_Mutex_" + Environment.UserName))
        {
            var thread = new Thread(() => SyvaTix.Main(new string[0]));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A started tray stays in Application.Run; one that gives way returns at once.
            Assert.False(thread.Join(5000));
            Form tray = Application.OpenForms.OfType<SyvaTix>().Single();
            tray.Invoke(new Action(tray.Close));
            Assert.True(thread.Join(5000));
        }
    }

    [Fact]
    public void VersionFlagsPrintTheVersionAndStartNoTray()
    {
        TextWriter console = Console.Out;
        try
        {
            foreach (string flag in new[] { "--version", "-v" })
            {
                var output = new StringWriter();
                Console.SetOut(output);
                // A started tray would block here in Application.Run.
                SyvaTix.Main(new[] { flag });
                Assert.Equal("0.45.07" + Environment.NewLine, output.ToString());
            }
        }
        finally
        {
            Console.SetOut(console);
        }
    }
}
