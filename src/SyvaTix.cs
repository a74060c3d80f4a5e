/*
 * Runs as a hidden form whose working face is a notification-area icon that mirrors a separately
 * started Node.js server. All traffic passes through files: a UI timer reads a per-user JSON state
 * file the server writes, updates menu texts, lamp icon and tooltip from it, and polls a tray
 * command file for update and balloon requests, while menu actions write single JSON commands to a
 * server command file. One user/app identity, built from the user name and OBVOBEX_APP, names the
 * state, command and config files, picks the loopback port and names the single-instance mutex.
 * When the state file is missing or stale, the tray shows an offline state and spawns the server,
 * at most once a minute, unless the user asked for a shutdown. Settings are loaded once at
 * construction and saved through a temporary file on each change.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;

public class SyvaTix : Form {
    /// <summary>
    /// Shown in the first menu line and printed by Main for --version or -v; the server version
    /// line starts from its own literal text until the state file reports a version.
    /// </summary>
    private const string VERSION = "0.45.07";

    /// <summary>
    /// Returns an empty string when OBVOBEX_APP is unset or empty, so every identity built from it
    /// falls back to the bare user name.
    /// </summary>
    private static string GetAppName() {
        string app = Environment.GetEnvironmentVariable("OBVOBEX_APP");
        return string.IsNullOrEmpty(app) ? "" : app;
    }

    /// <summary>
    /// Reads the server script beside the executable and takes the quoted value from a line of the
    /// form const SERVER_VERSION = '...'. A missing file, no match or any read error returns the
    /// fixed fallback instead. The result is used only to title the console window in
    /// TryStartServer.
    /// </summary>
    private static string GetServerVersionFromSource() {
        try {
            string srcPath = Path.Combine(BaseDir, "obvobex-server.js");
            if (File.Exists(srcPath)) {
                string content = File.ReadAllText(srcPath);
                var match = System.Text.RegularExpressions.Regex.Match(content, "const\\s+SERVER_VERSION\\s*=\\s*'([^']+)'");
                if (match.Success && match.Groups.Count > 1) {
                    return match.Groups[1].Value;
                }
            }
        } catch { }
        return "0.10.01";
    }

    /// <summary>
    /// Derives the loopback port from the same identity used for the file names: the character
    /// codes are summed, reduced modulo 1000 and added to 6768, so the port lies in 6768..7767. For
    /// identity "ab" the sum is 97 + 98 = 195 and the port is 6963. Identities whose sums agree
    /// modulo 1000 get the same port.
    /// </summary>
    private int GetDaemonPort() {
        string appName = GetAppName();
        string portIdentity = Environment.UserName + (string.IsNullOrEmpty(appName) ? "" : "_" + appName);
        int hash = 0;
        foreach (char c in portIdentity) hash += c;
        return 6768 + (hash % 1000);
    }

    private NotifyIcon trayIcon;
    private ContextMenu trayMenu;
    /// <summary>
    /// Kept as fields because UpdateState and SetOfflineState rewrite their Text on later ticks.
    /// </summary>
    private MenuItem statusItem, userItem, quotaItem, cpuItem, memItem, bridgeItem;
    private MenuItem managerStatusItem, cliStatusItem, ideStatusItem, workerStatusItem, extensionBridgeItem;
    private MenuItem workspacesMenu;
    private MenuItem versionItem, serverVersionItem, extensionVersionItem;
    private MenuItem pollingMenu;
    private MenuItem restartServerItem;
    private MenuItem checkUpdateItem;
    private MenuItem viewServerLogItem;
    private MenuItem settingsItem;

    /// <summary>
    /// Five status lamps are tinted or drawn at startup; iconDefault is the executable's own icon
    /// and stands in wherever a lamp came out null.
    /// </summary>
    private Icon iconWorking, iconIdle, iconAlert, iconOrange, iconCyan, iconDefault;
    /// <summary>
    /// JSON written by the server and read on every tick.
    /// </summary>
    private string statePath;
    /// <summary>
    /// One-slot command file: every sender uses WriteAllText, so a new command replaces any the
    /// server has not yet taken.
    /// </summary>
    private string serverCmdPath;
    /// <summary>
    /// Written by the server to ask the tray for an update exit or a balloon; read in
    /// CheckServerCommands.
    /// </summary>
    private string trayCmdPath;
    private System.Windows.Forms.Timer timer;
    private DashboardWindow dashboardWindow;
    private SettingsWindow settingsWindow;
    /// <summary>
    /// MinValue means the state file was present at the last check; otherwise it holds when the
    /// absence began. Setting it into the past makes the grace period already expired.
    /// </summary>
    private DateTime fileAbsentSince = DateTime.MinValue;
    /// <summary>
    /// Set by OnShutdownServer and cleared by OnRestartServer; while set, TryStartServer refuses to
    /// spawn unless called with force.
    /// </summary>
    private bool serverShutdownRequested = false;

    private static string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Seconds the state file may be missing before offline is shown and a spawn is attempted.
    /// </summary>
    private static readonly double FILE_ABSENT_GRACE_S = 45;

    /// <summary>
    /// Timer period in ms; LoadConfig may replace the 500 default, with 250 as the floor, and the
    /// Refresh Rate menu replaces it later.
    /// </summary>
    private int currentInterval = 500;
    
    /// <summary>
    /// These last* fields hold what was last written to the menu and tooltip, so unchanged values
    /// are not reassigned each tick; lastStatus also marks the offline state with the text Server
    /// Offline.
    /// </summary>
    private string lastStatus = "";
    private string lastCredits = "";
    private string lastTooltip = "";
    private string lastCpu = "";
    private string lastMem = "";
    private string lastWorkspacesKey = "";
    /// <summary>
    /// MinValue lets the first spawn attempt pass the 60-second cooldown.
    /// </summary>
    private DateTime lastStartAttempt = DateTime.MinValue;

    // Config fields
    private bool showServerConsole = false;
    private string logLevel = "Normal";
    /// <summary>
    /// Defaults until LoadConfig finds the key; the node spawn path hands this and two other
    /// settings to the server as environment variables.
    /// </summary>
    private int serverInterval = 30;
    private int failureRetryDelay = 1400;
    private int updateCheckFrequency = 24;
    private int idleHeartbeatInterval = 180;
    private int dormantHeartbeatInterval = 600;
    private int idleThreshold = 180;
    private int dormantThreshold = 1800;
    private int trayUpdateInterval = 2;
    private int mcpBridgeInterval = 10;
    private int identityWatcherInterval = 5;
    private int quotaFetchInterval = 15;
    private string identitySourcePriority = "manager_cli";
    private string obvobexVisionRootFolder = "";

    public SyvaTix() {
        // Both hooks go to LogUnhandledException, which logs the error, shows a message box and
        // exits the application.
        Application.ThreadException += (s, e) => LogUnhandledException(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (s, e) => LogUnhandledException(e.ExceptionObject as Exception);

        // Initialize communication and state files in TEMP
        string appName = GetAppName();
        // The identity is the Windows user name, followed by _ and OBVOBEX_APP when that is set;
        // user u1 with app x gives u1_x and a state file named syvatix_state_u1_x.json in the temp
        // folder.
        string identity = Environment.UserName + (string.IsNullOrEmpty(appName) ? "" : "_" + appName);
        statePath = Path.Combine(Path.GetTempPath(), "syvatix_state_" + identity + ".json");
        serverCmdPath = Path.Combine(Path.GetTempPath(), "obvobex_server_cmd_" + identity + ".json");
        trayCmdPath = Path.Combine(Path.GetTempPath(), "syvatix_cmd_" + identity + ".json");
        // The config sits beside the executable rather than in temp, and carries the app suffix
        // only when OBVOBEX_APP is set.
        configPath = Path.Combine(BaseDir, string.IsNullOrEmpty(appName) ? "syvatix_config.json" : "syvatix_config_" + appName + ".json");

        // Load config from file
        LoadConfig();

        // Load Icons (prefer WebP for recolored status lamps, fallback to drawn circles)
        string bulbPath = Path.Combine(BaseDir, "bulb.webp");
        
        if (File.Exists(bulbPath)) {
            try {
                LoadWebPIcons(bulbPath);
            } catch {
                // Any failure while tinting discards every lamp, including those already made, so
                // the set is never a mix of tinted and drawn icons.
                iconWorking = iconIdle = iconAlert = iconOrange = iconCyan = null;
            }
        }
        
        // Apply default fallback circles for any missing icons or if WebP is unavailable
        iconWorking = iconWorking ?? CreateNativeIcon(Color.Green);
        iconIdle    = iconIdle    ?? CreateNativeIcon(Color.Yellow);
        iconAlert   = iconAlert   ?? CreateNativeIcon(Color.Red);
        iconOrange  = iconOrange  ?? CreateNativeIcon(Color.Orange);
        iconCyan    = iconCyan    ?? CreateNativeIcon(Color.Cyan);

        // Fallback default
        iconDefault = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // Context Menu
        trayMenu = new ContextMenu();
        statusItem = new MenuItem("Status: Initializing");
        userItem = new MenuItem("User: unknown");
        quotaItem = new MenuItem("Quota: -");
        cpuItem = new MenuItem("CPU: 0%");
        memItem = new MenuItem("Memory: 0%");
        bridgeItem = new MenuItem("VS Code: Offline");
        // The component items are disabled so they show text but cannot be clicked.
        managerStatusItem = new MenuItem("Manager: Running") { Enabled = false };
        cliStatusItem = new MenuItem("CLI: Offline") { Enabled = false };
        ideStatusItem = new MenuItem("IDE: Offline") { Enabled = false };
        workerStatusItem = new MenuItem("Worker (MCP): Offline") { Enabled = false };
        extensionBridgeItem = new MenuItem("Extension Bridge: Offline") { Enabled = false };

        versionItem = new MenuItem("SyvaTix v" + VERSION);
        serverVersionItem = new MenuItem("Obvobex Server v0.45.07");
        extensionVersionItem = new MenuItem("Obvobex Extension v0.40.5");
        // Disabled so clicks do nothing; UpdateState overwrites the server and extension lines
        // once the state file carries versions.
        versionItem.Enabled = serverVersionItem.Enabled = extensionVersionItem.Enabled = false;

        trayMenu.MenuItems.Add(versionItem);
        trayMenu.MenuItems.Add(serverVersionItem);
        trayMenu.MenuItems.Add(extensionVersionItem);
        trayMenu.MenuItems.Add("-");

        trayMenu.MenuItems.Add(statusItem);
        trayMenu.MenuItems.Add(userItem);
        trayMenu.MenuItems.Add(quotaItem);
        trayMenu.MenuItems.Add("-");
        trayMenu.MenuItems.Add(managerStatusItem);
        trayMenu.MenuItems.Add(cliStatusItem);
        trayMenu.MenuItems.Add(workerStatusItem);
        trayMenu.MenuItems.Add("-");
        trayMenu.MenuItems.Add(bridgeItem);
        trayMenu.MenuItems.Add("-");

        workspacesMenu = new MenuItem("Workspaces");
        // Placeholder until the first state file with a workspaces key rebuilds this submenu.
        workspacesMenu.MenuItems.Add(new MenuItem("Scanning...") { Enabled = false });
        trayMenu.MenuItems.Add(workspacesMenu);

        trayMenu.MenuItems.Add("-");
        trayMenu.MenuItems.Add("Dashboard...", OnShowDashboardTasks);
        trayMenu.MenuItems.Add("-");

        // Polling Interval Selector
        pollingMenu = new MenuItem("Refresh Rate");
        // Each entry's handler captures its own millisecond value; the texts must match the
        // strings UpdateIntervalUI compares, or no entry gets a check mark.
        pollingMenu.MenuItems.Add(CreateIntervalItem(".25s", 250));
        pollingMenu.MenuItems.Add(CreateIntervalItem(".50s", 500));
        pollingMenu.MenuItems.Add(CreateIntervalItem("1s", 1000));
        pollingMenu.MenuItems.Add(CreateIntervalItem("2s", 2000));
        pollingMenu.MenuItems.Add(CreateIntervalItem("3s", 3000));
        pollingMenu.MenuItems.Add(CreateIntervalItem("5s", 5000));
        pollingMenu.MenuItems.Add(CreateIntervalItem("10s", 10000));
        
        // Called after all seven entries exist so the loaded period is checked; a loaded value
        // outside the seven leaves none checked while the timer still uses it.
        UpdateIntervalUI(currentInterval);

        trayMenu.MenuItems.Add(pollingMenu);
        trayMenu.MenuItems.Add("Antigravity Service Status", OnShowStatus);

        // Both log views open the file through its shell association.
        trayMenu.MenuItems.Add("View Communication Log", OnViewCommLog);
        trayMenu.MenuItems.Add("View Server Log", OnViewServerLog);
        trayMenu.MenuItems.Add("Rediscover", OnRediscover);
        trayMenu.MenuItems.Add("-");

        restartServerItem = new MenuItem("Restart Obvobex Server", OnRestartServer);
        trayMenu.MenuItems.Add(restartServerItem);
        checkUpdateItem = new MenuItem("Check for Updates...", OnCheckUpdate);
        trayMenu.MenuItems.Add(checkUpdateItem);
        settingsItem = new MenuItem("Settings...", OnShowSettings);
        trayMenu.MenuItems.Add(settingsItem);
        trayMenu.MenuItems.Add("-");

        trayMenu.MenuItems.Add("Exit SyvaTix", OnExit);

        // Tray Icon
        trayIcon = new NotifyIcon();
        trayIcon.Text = "Obvobex SysTray";
        // iconIdle is normally set by now; only a failed CreateNativeIcon leaves the executable's
        // icon.
        trayIcon.Icon = iconIdle ?? iconDefault;
        this.Icon = trayIcon.Icon;
        trayIcon.ContextMenu = trayMenu;
        trayIcon.Visible = true;
        // Double-click opens the dashboard on the quota tab and a left click on the tasks tab; the
        // right button is left to the context menu.
        trayIcon.DoubleClick += (s, e) => OnShowDashboardQuota(s, e);
        trayIcon.MouseClick += (s, e) => {
            if (e.Button == MouseButtons.Left) {
                OnShowDashboardTasks(s, e);
            }
        };

        // A Forms timer raises Tick on the UI thread, so UpdateState and CheckServerCommands can
        // set menu, icon and tooltip properties directly.
        timer = new System.Windows.Forms.Timer();
        timer.Interval = currentInterval; 
        timer.Tick += (s, e) => {
            UpdateState();
            CheckServerCommands();
        };
        timer.Start();

        // Hide form
        this.WindowState = FormWindowState.Minimized;
        // Together with the Hide in OnLoad this keeps the form itself off screen; the tray icon is
        // the whole interface.
        this.ShowInTaskbar = false;
        this.Visible = false;

        // Detect whether a prior server instance is already running (port test)
        bool isServerRunning = IsServerPortListening();
        if (!isServerRunning) {
            // Backdating by the grace period plus 5 s (50 s) makes the first tick that finds no
            // state file go straight to offline and a spawn instead of waiting 45 s. When the port
            // answers, the clock stays at MinValue and a missing file gets the full grace.
            fileAbsentSince = DateTime.Now.AddSeconds(-FILE_ABSENT_GRACE_S - 5);
        }

        AppendCommLog("Tray", "Tray initialized. Config: ConsoleServer=" + showServerConsole + ", Log=" + logLevel);
    }

    private void OnShowDashboardTasks(object sender, EventArgs e) { ShowDashboard(true); }
    private void OnShowDashboardQuota(object sender, EventArgs e) { ShowDashboard(false); }

    /// <summary>
    /// Creates a new dashboard after the old one was closed and disposed, passing the current root
    /// folder. The tab and data are set before Show so the window opens on fresh state, and a
    /// visible but minimized window is restored rather than reopened.
    /// </summary>
    private void ShowDashboard(bool isTasks) {
        if (dashboardWindow == null || dashboardWindow.IsDisposed) {
            dashboardWindow = new DashboardWindow(ObvobexVisionRootFolder);
        }
        dashboardWindow.SwitchTab(isTasks);
        dashboardWindow.RefreshState(statePath);
        if (!dashboardWindow.Visible) {
            dashboardWindow.Show();
        } else {
            if (dashboardWindow.WindowState == FormWindowState.Minimized) {
                dashboardWindow.WindowState = FormWindowState.Normal;
            }
        }
        dashboardWindow.BringToFront();
        dashboardWindow.Activate();
    }

    private bool IsServerPortListening() {
        try {
            using (var tcp = new System.Net.Sockets.TcpClient()) {
                var ar = tcp.BeginConnect("127.0.0.1", GetDaemonPort(), null, null);
                bool success = ar.AsyncWaitHandle.WaitOne(500);
                if (success) {
                    tcp.EndConnect(ar);
                    return true;
                }
            }
        } catch { /* port unreachable */ }
        return false;
    }

    /// <summary>
    /// Gates in order: a user shutdown blocks unless force, then a 60-second cooldown since the
    /// last attempt, then, unless forceKill, a live port means a server is already there. forceKill
    /// skips only the port check and adds a log line; the spawn after it is the same.
    /// </summary>
    private void TryStartServer(bool force = false, bool forceKill = false) {
        if (!force && serverShutdownRequested) return;
        // Example: with the last attempt at t = 0 s, a call at t = 40 s returns here and one at t
        // = 61 s passes.
        if (!force && (DateTime.Now - lastStartAttempt).TotalSeconds < 60) return;

        if (!forceKill) {
            // -- PORT-FIRST GUARD: never spawn if something is already on our port --
            if (!force && IsServerPortListening()) {
                AppendCommLog("Tray", "TryStartServer: port " + GetDaemonPort() + " is live, skipping spawn.");
                return;
            }
        } else {
            AppendCommLog("Tray", "TryStartServer: Unresponsive server detected. Force killing port " + GetDaemonPort());
        }

        // Stamped before spawning, so a failed Process.Start still waits out the full minute
        // before the next try.
        lastStartAttempt = DateTime.Now;

        string vbsFile = Path.Combine(BaseDir, "ObvobexServer.vbs");
        string serverFile = Path.Combine(BaseDir, "obvobex-server.js");

        // If console mode is disabled, we MUST use the VBS shim to avoid WindowStyle.Hidden terminal flashes.
        if (!showServerConsole && File.Exists(vbsFile)) {
            // Shell execution lets wscript run the script with the hidden style; this branch does
            // not set the three environment variables the node branch sets.
            var psi = new ProcessStartInfo {
                FileName = "wscript.exe",
                Arguments = "\"" + vbsFile + "\"",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = true
            };
            try { 
                Process.Start(psi); 
                AppendCommLog("Tray", "TryStartServer via VBS (Hidden)");
            } catch (Exception ex) {
                AppendCommLog("Tray", "TryStartServer (VBS) failed: " + ex.Message);
            }
        }
        // Fallback or visible mode: run node directly, or through cmd when the console is shown.
        else if (File.Exists(serverFile)) {
            string srvVer = GetServerVersionFromSource();
            // The version comes from a file and is embedded in a cmd command line, so everything
            // except letters, digits, dot, underscore and hyphen is stripped; '1.2 beta&x' becomes
            // '1.2betax'.
            srvVer = System.Text.RegularExpressions.Regex.Replace(srvVer, "[^0-9A-Za-z._\\-]", "");
            // cmd /c sets the window title, runs node and closes when node exits.
            string cmdArgs = "/c title Obvobex Server v" + srvVer + " && node \"" + serverFile + "\"";
            
            // With the console shown, cmd opens its own window; otherwise node starts directly
            // with no window. Both run in the executable's folder so the script finds files beside
            // it.
            var psi = new ProcessStartInfo {
                FileName = showServerConsole ? "cmd.exe" : "node",
                Arguments = showServerConsole ? cmdArgs : "\"" + serverFile + "\"",
                CreateNoWindow = !showServerConsole, 
                UseShellExecute = false,
                WorkingDirectory = BaseDir
            };
            
            // These carry the settings current at spawn time into the server process;
            // EnvironmentVariables is honoured only because UseShellExecute is false here.
            psi.EnvironmentVariables["OBVOBEX_VERBOSITY"] = logLevel;
            psi.EnvironmentVariables["OBVOBEX_HEARTBEAT_INTERVAL"] = serverInterval.ToString();
            psi.EnvironmentVariables["OBVOBEX_COOLDOWN_S"] = failureRetryDelay.ToString();
            
            try { 
                Process.Start(psi); 
                AppendCommLog("Tray", "TryStartServer via " + (showServerConsole ? "cmd" : "node") + " (Console=" + showServerConsole + ")");
            } catch (Exception ex) {
                AppendCommLog("Tray", "TryStartServer failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Writes the offline texts and red lamp once per transition; setting lastStatus and
    /// lastTooltip makes the next normal state rewrite status and tooltip. The CLI item keeps its
    /// last text.
    /// </summary>
    private void SetOfflineState() {
        if (lastStatus != "Server Offline") {
            statusItem.Text = "Status: Server Offline";
            managerStatusItem.Text = "Manager: Offline";
            ideStatusItem.Text = "IDE: Offline";
            workerStatusItem.Text = "Worker (MCP): Offline";
            extensionBridgeItem.Text = "Extension Bridge: Offline";
            trayIcon.Icon = iconAlert ?? iconDefault;
            trayIcon.Text = "Obvobex: Server Offline";
            lastStatus = "Server Offline";
            lastTooltip = "Obvobex: Server Offline";
        }
    }

    /// <summary>
    /// Runs on every tick. A missing file first waits out the grace period, then shows offline and
    /// tries a spawn; a present file is checked for age by last write time, then parsed to refresh
    /// each menu text, the lamp, the tooltip and an open dashboard.
    /// </summary>
    private void UpdateState() {
        if (!File.Exists(statePath)) {
            if (fileAbsentSince == DateTime.MinValue) {
                fileAbsentSince = DateTime.Now;
            }
            // Example: a file missing for 30 s returns silently; from 45 s on, each tick shows
            // offline and calls TryStartServer, whose own cooldown limits real spawns to one a
            // minute.
            double absentFor = (DateTime.Now - fileAbsentSince).TotalSeconds;
            if (absentFor < FILE_ABSENT_GRACE_S) {
                // Normal brief gap (e.g. server mid-write). Don't show offline state yet.
                return;
            }
            SetOfflineState();
            TryStartServer();
            return;
        }

        // Confirmed present; reset the absent grace clock
        fileAbsentSince = DateTime.MinValue;

        try {
            var fileInfo = new FileInfo(statePath);
            // A server that keeps rewriting the file keeps this age near zero; the age is measured
            // against local time.
            double staleSec = (DateTime.Now - fileInfo.LastWriteTime).TotalSeconds;

            // Smart staleness threshold: scale with actual poll interval to avoid false
            // "timeout" states when the user increases poll rate/interval (e.g. 500ms heartbeat + 3s poll = 3s gap).
            // If poll interval is 3000ms, threshold is 3*10 = 30s (min 60s) to preserve recovery capability.
            double staleThresholdS = Math.Max(60, timer.Interval / 1000.0 * 10);

            // Example: a 500 ms poll gives max(60, 5) = 60 s; a 10 s poll gives max(60, 100) = 100
            // s.
            if (staleSec > staleThresholdS) {
                // Log timeout reason when transitioning to Server Offline
                if (lastStatus != "Server Offline") {
                    // This note goes to syvatix.log in temp, separate from the comm log, and only
                    // on the first stale tick before the offline state is set.
                    string logPath = Path.Combine(Path.GetTempPath(), "syvatix.log");
                    System.IO.File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": Server timeout (" + (int)staleSec + "s > " + (int)staleThresholdS + "s)\n");
                }
                SetOfflineState();
                // Past 120 s the port check is skipped, because a process that still holds the
                // port but no longer writes would otherwise stop every respawn at the port guard.
                bool forceKill = staleSec > 120;
                TryStartServer(force: false, forceKill: forceKill);
                return; // File is stale; skip parsing
            }

            string json;
            // FileShare.ReadWrite lets the read proceed while the server holds the file open for
            // writing; a read that still collides raises IOException, which the outer catch
            // ignores until the next tick.
            using (var fs = new FileStream(statePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                using (var sr = new StreamReader(fs)) {
                    json = sr.ReadToEnd();
                }
            }

            // An empty read, as with a file caught mid-rewrite, changes nothing.
            if (string.IsNullOrEmpty(json)) return;

            var serializer = new JavaScriptSerializer();
            var state = serializer.Deserialize<Dictionary<string, object>>(json);

            // Missing keys get defaults; a key present with JSON null makes ToString throw, which
            // ends this tick in the general catch and is logged.
            string status = state.ContainsKey("status") ? state["status"].ToString() : "Unknown";
            string user = state.ContainsKey("user") ? state["user"].ToString() : "Unknown";
            string credits = state.ContainsKey("credits") ? state["credits"].ToString() : "0";
            // ClampToInt keeps the level at 0 or above; only the value 2 changes the lamp below.
            int alert = state.ContainsKey("alertLevel") ? ClampToInt(state["alertLevel"]) : 0;
            string refreshAt = "";
            if (state.ContainsKey("refreshAt") && state["refreshAt"] != null) {
                refreshAt = state["refreshAt"].ToString();
            }
            string cpu = state.ContainsKey("cpu") ? state["cpu"].ToString() : "0";
            string mem = state.ContainsKey("mem") ? state["mem"].ToString() : "0";
            string bridge = state.ContainsKey("bridgeStatus") ? state["bridgeStatus"].ToString() : "Offline";
            string ide = state.ContainsKey("ideStatus") ? state["ideStatus"].ToString() : "Offline";
            string manager = state.ContainsKey("managerStatus") ? state["managerStatus"].ToString() : "Offline";
            string worker = state.ContainsKey("workerStatus") ? state["workerStatus"].ToString() : "Offline";
            string srvVer = state.ContainsKey("version") ? state["version"].ToString() : "";
            // serverVersion is preferred over agentVersion; when both are absent or empty the menu
            // line keeps its text.
            string serverVer = state.ContainsKey("serverVersion") ? state["serverVersion"].ToString() : (state.ContainsKey("agentVersion") ? state["agentVersion"].ToString() : "");
            string extVer = state.ContainsKey("extensionVersion") ? state["extensionVersion"].ToString() : "";
            
            if (!string.IsNullOrEmpty(serverVer)) {
                string displayVer = "Obvobex Server v" + serverVer;
                if (serverVersionItem.Text != displayVer) serverVersionItem.Text = displayVer;
            }
            if (!string.IsNullOrEmpty(extVer)) {
                string displayVer = "Obvobex Extension v" + extVer;
                if (extensionVersionItem.Text != displayVer) extensionVersionItem.Text = displayVer;
            }

            // Status text
            if (status != lastStatus) {
                statusItem.Text = "Status: " + status;
                lastStatus = status;
            }

            // The shown user is recovered by removing the prefix from the item text, so the item
            // is rewritten only when the user changes.
            if (user != userItem.Text.Replace("User: ", "")) {
                userItem.Text = "User: " + user;
            }

            // Model-specific quotas
            string geminiRefreshShort = state.ContainsKey("geminiRefresh") ? FormatShortRefreshTime(state["geminiRefresh"]) : "";
            // Both refresh times are formatted once here and reused by the quota line and the
            // tooltip.
            string cloudRefreshShort = state.ContainsKey("cloudRefresh") ? FormatShortRefreshTime(state["cloudRefresh"]) : "";
            string quotaStr = "";
            // Each percentage is included only when its key holds a non-null value, and a missing
            // refresh time shows N/A; TrimEnd drops the two spaces left when only the first part
            // is present.
            if (state.ContainsKey("geminiPct") && state["geminiPct"] != null) {
                quotaStr += "Gemini:" + state["geminiPct"] + "% (" + (string.IsNullOrEmpty(geminiRefreshShort) ? "N/A" : geminiRefreshShort) + ")  ";
            }
            if (state.ContainsKey("cloudPct") && state["cloudPct"] != null) {
                quotaStr += "Claude:" + state["cloudPct"] + "% (" + (string.IsNullOrEmpty(cloudRefreshShort) ? "N/A" : cloudRefreshShort) + ")";
            }
            quotaStr = quotaStr.TrimEnd();

            // Without either percentage the plain credits value is shown; lastCredits holds
            // whichever text was last shown, so a switch between the two forms also rewrites the
            // item.
            if (!string.IsNullOrEmpty(quotaStr)) {
                if (quotaStr != lastCredits) {
                    quotaItem.Text = "Quota: " + quotaStr;
                    lastCredits = quotaStr;
                }
            } else if (credits != lastCredits) {
                quotaItem.Text = "Quota: " + credits;
                lastCredits = credits;
            }

            // Dynamic labeling
            string connectedIde = state.ContainsKey("connectedIde") ? state["connectedIde"].ToString() : "VS Code";

            // Resource stats
            if (cpu != lastCpu) {
                // Values are shown as received with a percent sign appended, and only when they
                // differ from the last tick.
                cpuItem.Text = "CPU: " + cpu + "%";
                lastCpu = cpu;
            }
            if (mem != lastMem) {
                memItem.Text = "Memory: " + mem + "%";
                lastMem = mem;
            }

            // Both known label prefixes are removed from the current text so only the status part
            // is compared; the label in front is taken from connectedIde.
            if (bridge != bridgeItem.Text.Replace("VS Code: ", "").Replace("Antigravity: ", "")) {
                bridgeItem.Text = connectedIde + ": " + bridge;
            }

            if (ideStatusItem.Text != "IDE: " + ide) {
                ideStatusItem.Text = "IDE: " + ide;
            }

            string cli = state.ContainsKey("cliStatus") ? state["cliStatus"].ToString() : "Offline";
            string cliDetail = state.ContainsKey("cliDetail") ? state["cliDetail"].ToString() : "";
            // A non-empty detail goes in parentheses: status Connected with detail d gives 'CLI:
            // Connected (d)'.
            string cliItemText = "CLI: " + cli + (string.IsNullOrEmpty(cliDetail) ? "" : " (" + cliDetail + ")");
            if (cliStatusItem.Text != cliItemText) {
                cliStatusItem.Text = cliItemText;
            }

            if (managerStatusItem.Text != "Manager: " + manager) {
                managerStatusItem.Text = "Manager: " + manager;
            }
            if (workerStatusItem.Text != "Worker (MCP): " + worker) {
                workerStatusItem.Text = "Worker (MCP): " + worker;
            }
            if (extensionBridgeItem.Text != "Extension Bridge: " + bridge) {
                extensionBridgeItem.Text = "Extension Bridge: " + bridge;
            }

            // Workspaces — build as flat list under submenu (one per workspace, all shown)
            if (state.ContainsKey("workspaces")) {
                // The array may arrive as object[] or ArrayList, so both are accepted; any other
                // shape leaves the submenu as it was.
                var workspaces = state["workspaces"] as object[];
                if (workspaces == null) {
                    var arrayList = state["workspaces"] as System.Collections.ArrayList;
                    if (arrayList != null) workspaces = arrayList.ToArray();
                }
                if (workspaces != null) {
                    var wsItems = new System.Collections.Generic.List<string>();
                    foreach (object wsObj in workspaces) {
                        // Entries that are not JSON objects are skipped; a missing name shows ?,
                        // status Active gets the * prefix and any other status o.
                        var ws = wsObj as Dictionary<string, object>;
                        if (ws == null) continue;
                        string wsName = ws.ContainsKey("name") ? ws["name"].ToString() : "?";
                        string wsStatus = ws.ContainsKey("status") ? ws["status"].ToString() : "";
                        string wsPrefix = (wsStatus == "Active") ? "* " : "o ";
                        wsItems.Add(wsPrefix + wsName + "  (" + wsStatus + ")");
                    }
                    // The joined lines serve as a change key, so the submenu is cleared and
                    // rebuilt only when a name or status changes, not on every tick.
                    string wsKey = string.Join("|", wsItems);
                    if (wsKey != lastWorkspacesKey) {
                        lastWorkspacesKey = wsKey;
                        workspacesMenu.MenuItems.Clear();
                        // An empty array still rebuilds the submenu, with a single disabled
                        // placeholder.
                        if (wsItems.Count == 0) {
                            workspacesMenu.MenuItems.Add(new MenuItem("No workspaces found") { Enabled = false });
                        } else {
                            foreach (string wsStr in wsItems) {
                                workspacesMenu.MenuItems.Add(new MenuItem(wsStr) { Enabled = false });
                            }
                        }
                        // The heading shows the active count when it is above zero, otherwise the
                        // total: three workspaces with one active give 'Workspaces  (1 active)'.
                        int activeCount = 0;
                        foreach (string item in wsItems) if (item.Contains("Active")) activeCount++;
                        workspacesMenu.Text = activeCount > 0
                            ? "Workspaces  (" + activeCount + " active)"
                            : "Workspaces  (" + wsItems.Count + ")";
                    }
                }
            }

            // Tray Icon & Status Coloring based on Quota (Cyan = High, Orange = Low)
            int quotaPctSum = 0;
            // The lamp uses the mean of whichever percentages exist; with none the mean stays 0.
            int quotaCount = 0;
            if (state.ContainsKey("geminiPct") && state["geminiPct"] != null) {
                // Convert.ToInt32 rounds a fractional value to the nearest integer, ties to even,
                // so 69.5 counts as 70 and 70.5 as 70.
                quotaPctSum += Convert.ToInt32(state["geminiPct"]);
                quotaCount++;
            }
            if (state.ContainsKey("cloudPct") && state["cloudPct"] != null) {
                quotaPctSum += Convert.ToInt32(state["cloudPct"]);
                quotaCount++;
            }
            double averagePct = quotaCount > 0 ? ((double)quotaPctSum / quotaCount) : 0;

            Icon iconToApply;
            // Precedence: alert level 2 first, then a mean of 70 or more (cyan), then a mean under
            // 40 (orange); only a mean from 40 up to under 70 reaches the working/idle choice. As
            // the mean is 0 without percentages, such a state shows the orange lamp. Example: 80
            // and 30 average 55, so status decides.
            if (alert == 2) {
                iconToApply = iconAlert ?? iconDefault;
            } else if (averagePct >= 70) {
                iconToApply = iconCyan ?? iconDefault;
            } else if (averagePct < 40) {
                iconToApply = iconOrange ?? iconDefault;
            } else if (status == "Working") {
                iconToApply = iconWorking ?? iconDefault;
            } else {
                iconToApply = iconIdle ?? iconDefault;
            }

            // A reference comparison; lamps are made once, so the icon is assigned only when a
            // different lamp is chosen.
            if (trayIcon.Icon != iconToApply) {
                trayIcon.Icon = iconToApply;
            }

            // Tooltip text sync (optimized to top dots + very concise quota times)
            string geminiDot = (state.ContainsKey("geminiPct") && state["geminiPct"] != null) ? GetQuotaDot(Convert.ToInt32(state["geminiPct"])) : "";
            // The same 40 and 70 bands as the lamp, applied to each percentage separately.
            string cloudDot = (state.ContainsKey("cloudPct") && state["cloudPct"] != null) ? GetQuotaDot(Convert.ToInt32(state["cloudPct"])) : "";

            string tooltipQuota = "";
            if (geminiDot != "") tooltipQuota += " G:" + geminiDot + geminiRefreshShort;
            if (cloudDot != "") tooltipQuota += " C:" + cloudDot + cloudRefreshShort;

            // Connected shows as OK and Offline as Err; any other value is shown as it is.
            string cliStr = (cli == "Connected") ? "CLI:OK" : ((cli == "Offline") ? "CLI:Err" : "CLI:" + cli);
            string tooltip = "Obvobex: " + status + " (" + cliStr + ") | " + user + (string.IsNullOrEmpty(tooltipQuota) ? "" : " |" + tooltipQuota);

            // NotifyIcon.Text takes at most 63 characters on this framework and throws beyond
            // that, so the text is shortened step by step: drop the prefix, then the user, then
            // the CLI label, then cut to 60 characters plus an ellipsis, exactly 63. Each quota
            // mark counts as two UTF-16 characters in Length.
            if (tooltip.Length > 63) {
                // If too long, drop the prefix and shorten step by step
                tooltip = status + " (" + cliStr + ") | " + user + " |" + tooltipQuota;
                if (tooltip.Length > 63) {
                    // This step uses the raw CLI value rather than the short OK/Err form.
                    tooltip = (status + " (" + cli + ") | " + tooltipQuota).Trim();
                }
                if (tooltip.Length > 63) {
                    tooltip = (status + " | " + tooltipQuota).Trim();
                }
                if (tooltip.Length > 63) {
                    tooltip = tooltip.Substring(0, 60) + "...";
                }
            }

            // The tooltip is reassigned only when its text changes.
            if (tooltip != lastTooltip) {
                trayIcon.Text = tooltip;
                lastTooltip = tooltip;
            }

            // Sync dashboard state if open
            if (dashboardWindow != null && !dashboardWindow.IsDisposed && dashboardWindow.Visible) {
                // The dashboard rereads the state file itself rather than receiving this parsed
                // dictionary.
                dashboardWindow.RefreshState(statePath);
            }
        }
        catch (IOException) { }
        catch (Exception ex) {
            // Non-IO errors are appended with their full text to syvatix.log in temp; a failure to
            // write that log is ignored so the timer keeps running.
            try {
                string logPath = Path.Combine(Path.GetTempPath(), "syvatix.log");
                System.IO.File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": " + ex.ToString() + "\n");
            } catch {}
        }
    }

    /// <summary>
    /// Returns one of three marks for 70 and above, 40 to 69, and below 40, the same bands that
    /// choose the cyan, middle and orange lamps.
    /// </summary>
    private string GetQuotaDot(int pct) {
        if (pct >= 70) return "🔵";
        if (pct >= 40) return "🟡";
        return "🟠";
    }

    /// <summary>
    /// Parses the timestamp, converts it to local time and renders the time left coarsely: 30 hours
    /// gives 1d, 90 minutes 1h, 45 minutes 30 seconds 45m, and a moment already past gives now.
    /// Null, empty or unparsable input gives an empty string, which the callers show as N/A or
    /// leave out.
    /// </summary>
    private string FormatShortRefreshTime(object isoObj) {
        if (isoObj == null) return "";
        string iso = isoObj.ToString();
        if (string.IsNullOrEmpty(iso)) return "";
        try {
            DateTime dt = DateTime.Parse(iso).ToLocalTime();
            TimeSpan ts = dt - DateTime.Now;
            if (ts.TotalSeconds <= 0) return "now";
            if (ts.TotalDays >= 1) return (int)ts.TotalDays + "d";
            if (ts.TotalHours >= 1) return (int)ts.TotalHours + "h";
            // Minutes is only the minutes component, which under one hour equals the whole minutes
            // left.
            return ts.Minutes + "m";
        } catch { return ""; }
    }

    /// <summary>
    /// Kept apart from the constructor so that where WPF is missing only this call fails, inside
    /// the constructor's try, and the drawn circles are used.
    /// </summary>
    private void LoadWebPIcons(string bulbPath) {
        // The image is decoded once and tinted five times; a decode or render failure propagates
        // to the constructor's catch.
        BitmapSource bulbSource = LoadWebP(bulbPath);
        iconWorking = CreateIconFromBitmapSource(bulbSource, System.Windows.Media.Color.FromRgb(0, 255, 0));   // Working: Green
        iconIdle    = CreateIconFromBitmapSource(bulbSource, System.Windows.Media.Color.FromRgb(255, 204, 0)); // Idle: Yellow
        iconAlert   = CreateIconFromBitmapSource(bulbSource, System.Windows.Media.Color.FromRgb(255, 51, 0));  // Error: Red
        iconOrange  = CreateIconFromBitmapSource(bulbSource, System.Windows.Media.Color.FromRgb(255, 128, 0)); // Low: Orange
        iconCyan    = CreateIconFromBitmapSource(bulbSource, System.Windows.Media.Color.FromRgb(0, 255, 255)); // High: Cyan
    }

    private BitmapSource LoadWebP(string path) {
        Uri uri = new Uri(Path.GetFullPath(path));
        // OnLoad caching reads the whole image at creation, so the file is not held open
        // afterwards; only the first frame is used.
        BitmapDecoder decoder = BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        return decoder.Frames[0];
    }

    /// <summary>
    /// Draws the source at 32x32, then fills the same square with the tint masked by the source's
    /// own alpha, so opaque pixels take the tint and transparent ones stay clear. The result is
    /// rendered, encoded as PNG into memory and reloaded as a GDI+ bitmap to obtain an HICON; the
    /// Icon is created from that handle before the bitmap is disposed.
    /// </summary>
    private Icon CreateIconFromBitmapSource(BitmapSource source, System.Windows.Media.Color tint) {
        // Composite source with solid-color masked tint using DrawingVisual
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen()) {
            // First draw original image as base
            context.DrawImage(source, new System.Windows.Rect(0, 0, 32, 32));
            // Then draw solid-color overlay using image alpha as opacity mask
            context.PushOpacityMask(new ImageBrush(source));
            context.DrawRectangle(new SolidColorBrush(tint), null, new System.Windows.Rect(0, 0, 32, 32));
            context.Pop();
        }

        // At 96 DPI the 32-unit drawing maps to exactly 32 pixels, in premultiplied BGRA with
        // alpha kept.
        var renderTarget = new RenderTargetBitmap(32, 32, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        renderTarget.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(renderTarget));

        using (var ms = new MemoryStream()) {
            encoder.Save(ms);
            // Rewinds so the Bitmap constructor reads the PNG from its first byte.
            ms.Seek(0, SeekOrigin.Begin);
            using (var bmp = new Bitmap(ms)) {
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }

    /// <summary>
    /// Returns null on any failure, which leaves the constructor's ?? chain with null and later
    /// iconDefault. When working.png exists it is used as it is and the accent is not applied, so
    /// all five fallback lamps then look the same.
    /// </summary>
    private Icon CreateNativeIcon(Color accent) {
        try {
            // Priority 1: Use working.png if it exists
            string workingPngPath = Path.Combine(BaseDir, "working.png");
            if (File.Exists(workingPngPath)) {
                using (var bmp = new Bitmap(workingPngPath)) {
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }

            // Priority 2: Fallback to drawing an antialiased white ring around an accent-colored dot
            using (Bitmap bmp = new Bitmap(32, 32)) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    using (Pen p = new Pen(Color.White, 2)) {
                        // The 2-pixel ring spans 2..30 and the dot 8..24, both centred on the
                        // 32x32 canvas.
                        g.DrawEllipse(p, 2, 2, 28, 28);
                    }
                    using (SolidBrush b = new SolidBrush(accent)) {
                        g.FillEllipse(b, 8, 8, 16, 16);
                    }
                }
                
                // Extract HICON from Bitmap
                return Icon.FromHandle(bmp.GetHicon());
            }
        } catch {
            return null;
        }
    }

    /// <summary>
    /// The lambda captures ms per entry; the sender is the clicked MenuItem, passed on so its check
    /// mark can be set.
    /// </summary>
    private MenuItem CreateIntervalItem(string text, int ms) {
        return new MenuItem(text, (s, e) => OnIntervalChanged(ms, (MenuItem)s));
    }

    /// <summary>
    /// Restarts the timer with the new period, moves the check mark, saves the config and then
    /// tells the server through the one-slot command file.
    /// </summary>
    private void OnIntervalChanged(int ms, MenuItem item) {
        currentInterval = ms;
        timer.Stop();
        timer.Interval = ms;
        timer.Start();

        foreach (MenuItem child in pollingMenu.MenuItems) {
            child.Checked = false;
        }
        item.Checked = true;

        // Persist to disk
        SaveConfig();

        // Notify server via command file
        AppendCommLog("Tray", "Polling interval changed to " + ms + "ms. Notifying server.");
        try { 
            // JSON is built by hand; ms is an integer, so it needs no quoting or escaping.
            System.IO.File.WriteAllText(serverCmdPath, "{\"command\":\"set-interval\", \"value\":" + ms + "}"); 
        } catch {}
    }

    // Config Accessors
    public bool ShowServerConsole { get { return showServerConsole; } }
    /// <summary>
    /// Read-only views of the settings; their values change only through LoadConfig and
    /// UpdateSettings.
    /// </summary>
    public string LogLevel { get { return logLevel; } }
    public string IdentitySourcePriority { get { return identitySourcePriority; } }
    public string ObvobexVisionRootFolder { get { return obvobexVisionRootFolder; } }
    public int HeartbeatInterval { get { return serverInterval; } }
    public int FailureRetryDelay { get { return failureRetryDelay; } }
    public int UpdateCheckFrequency { get { return updateCheckFrequency; } }
    public int IdleHeartbeatInterval { get { return idleHeartbeatInterval; } }
    public int DormantHeartbeatInterval { get { return dormantHeartbeatInterval; } }
    public int IdleThreshold { get { return idleThreshold; } }
    public int DormantThreshold { get { return dormantThreshold; } }
    public int TrayUpdateInterval { get { return trayUpdateInterval; } }
    public int McpBridgeInterval { get { return mcpBridgeInterval; } }
    public int IdentityWatcherInterval { get { return identityWatcherInterval; } }
    public int QuotaFetchInterval { get { return quotaFetchInterval; } }

    /// <summary>
    /// Set in the constructor before LoadConfig first reads it.
    /// </summary>
    private string configPath;

    /// <summary>
    /// A missing file keeps the defaults. Each attempt reads and parses the whole file; an empty
    /// file or a parse error counts as a failure, and three attempts are made 100 ms apart. After
    /// the last failure the method returns quietly, keeping any fields an attempt had already set.
    /// </summary>
    private void LoadConfig() {
        if (!System.IO.File.Exists(configPath)) return;
        
        int retries = 3;
        while (retries > 0) {
            try {
                string json = System.IO.File.ReadAllText(configPath);
                if (string.IsNullOrWhiteSpace(json)) {
                    throw new Exception("Empty config file");
                }
                
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var obj = serializer.Deserialize<Dictionary<string, object>>(json);
                if (obj != null) {
                    if (obj.ContainsKey("interval")) {
                        currentInterval = ClampToInt(obj["interval"]);
                        // A configured period under 250 ms is raised to 250, the fastest menu
                        // choice; a negative value, which clamps to 0, also ends at 250.
                        if (currentInterval < 250) currentInterval = 250;
                    }
                    // A value that is not a JSON boolean makes this cast throw, which counts as a
                    // failed attempt.
                    if (obj.ContainsKey("showServerConsole")) showServerConsole = (bool)obj["showServerConsole"];
                    if (obj.ContainsKey("logLevel")) logLevel = obj["logLevel"].ToString();
                    
                    if (obj.ContainsKey("serverInterval")) serverInterval = ClampToInt(obj["serverInterval"]);
                    // When both key names are present the later line wins: heartbeatInterval over
                    // serverInterval, and failureRetryDelay over deadServerCooldown. SaveConfig
                    // writes only the latter names.
                    if (obj.ContainsKey("heartbeatInterval")) serverInterval = ClampToInt(obj["heartbeatInterval"]);
                    if (obj.ContainsKey("deadServerCooldown")) failureRetryDelay = ClampToInt(obj["deadServerCooldown"]);
                    if (obj.ContainsKey("failureRetryDelay")) failureRetryDelay = ClampToInt(obj["failureRetryDelay"]);
                    // The second statement runs whether or not the key exists and restores 24 when
                    // the value is 0, which is also what a negative or unparsable value clamps to.
                    if (obj.ContainsKey("updateCheckFrequency")) updateCheckFrequency = ClampToInt(obj["updateCheckFrequency"]); if (!(updateCheckFrequency > 0)) updateCheckFrequency = 24;
                    if (obj.ContainsKey("idleHeartbeatInterval")) idleHeartbeatInterval = ClampToInt(obj["idleHeartbeatInterval"]);
                    if (obj.ContainsKey("dormantHeartbeatInterval")) dormantHeartbeatInterval = ClampToInt(obj["dormantHeartbeatInterval"]);
                    if (obj.ContainsKey("idleThreshold")) idleThreshold = ClampToInt(obj["idleThreshold"]);
                    if (obj.ContainsKey("dormantThreshold")) dormantThreshold = ClampToInt(obj["dormantThreshold"]);
                    if (obj.ContainsKey("trayUpdateInterval")) trayUpdateInterval = ClampToInt(obj["trayUpdateInterval"]);
                    if (obj.ContainsKey("mcpBridgeInterval")) mcpBridgeInterval = ClampToInt(obj["mcpBridgeInterval"]);
                    if (obj.ContainsKey("identityWatcherInterval")) identityWatcherInterval = ClampToInt(obj["identityWatcherInterval"]);
                    if (obj.ContainsKey("quotaFetchInterval")) quotaFetchInterval = ClampToInt(obj["quotaFetchInterval"]);
                    if (obj.ContainsKey("identitySourcePriority")) identitySourcePriority = obj["identitySourcePriority"].ToString();
                    if (obj.ContainsKey("obvobexVisionRootFolder")) obvobexVisionRootFolder = obj["obvobexVisionRootFolder"].ToString();
                }
                return; // success
            } catch {
                retries--;
                // No sleep after the final failure, so a fully unreadable file costs two 100 ms
                // pauses.
                if (retries > 0) System.Threading.Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Serializes every setting under the newer key names, writes a .tmp file beside the config and
    /// then swaps it in: File.Replace over an existing file, File.Move when there is none, instead
    /// of rewriting the config in place. Any failure is only logged.
    /// </summary>
    private void SaveConfig() {
        try {
            var obj = new Dictionary<string, object>();
            obj["interval"] = currentInterval;
            obj["showServerConsole"] = showServerConsole;
            obj["logLevel"] = logLevel;
            obj["heartbeatInterval"] = serverInterval;
            obj["failureRetryDelay"] = failureRetryDelay;
            obj["updateCheckFrequency"] = updateCheckFrequency;
            obj["idleHeartbeatInterval"] = idleHeartbeatInterval;
            obj["dormantHeartbeatInterval"] = dormantHeartbeatInterval;
            obj["idleThreshold"] = idleThreshold;
            obj["dormantThreshold"] = dormantThreshold;
            obj["trayUpdateInterval"] = trayUpdateInterval;
            obj["mcpBridgeInterval"] = mcpBridgeInterval;
            obj["identityWatcherInterval"] = identityWatcherInterval;
            obj["quotaFetchInterval"] = quotaFetchInterval;
            obj["identitySourcePriority"] = identitySourcePriority;
            obj["obvobexVisionRootFolder"] = obvobexVisionRootFolder;
            
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string json = serializer.Serialize(obj);
            
            string tempPath = configPath + ".tmp";
            System.IO.File.WriteAllText(tempPath, json);
            if (System.IO.File.Exists(configPath)) {
                System.IO.File.Replace(tempPath, configPath, null);
            } else {
                System.IO.File.Move(tempPath, configPath);
            }
            
            AppendCommLog("Tray", "Config saved to " + configPath);
        } catch (Exception ex) {
            AppendCommLog("Tray", "Failed to save config: " + ex.Message);
        }
    }

    private void OnRestartServer(object sender, EventArgs e) {
        AppendCommLog("Tray", "User requested server restart.");
        // Clears the shutdown flag so automatic spawns can resume, then asks the running server to
        // restart.
        serverShutdownRequested = false;

        try {
            System.IO.File.WriteAllText(serverCmdPath, "{\"command\":\"restart-server\"}");
            trayIcon.ShowBalloonTip(2000, "Obvobex", "Restarting server...", ToolTipIcon.Info);

            // By resetting the file-absent clock and clearing the start-attempt
            // cooldown, the tray will spawn a fresh server if the
            // restart-server command doesn't take effect.
            fileAbsentSince = DateTime.Now.AddSeconds(-FILE_ABSENT_GRACE_S - 5);
            lastStartAttempt = DateTime.MinValue;
        } catch (Exception ex) {
            MessageBox.Show("Failed to send restart command: " + ex.Message);
        }
    }

    /// <summary>
    /// Sets the flag before sending, so no tick respawns the server between the command and the
    /// server's exit.
    /// </summary>
    public void OnShutdownServer(object sender, EventArgs e) {
        AppendCommLog("Tray", "User requested server shutdown.");
        serverShutdownRequested = true;

        try {
            System.IO.File.WriteAllText(serverCmdPath, "{\"command\":\"shutdown-server\"}");
            trayIcon.ShowBalloonTip(2000, "Obvobex", "Shutting down Obvobex Server...", ToolTipIcon.Info);
        } catch (Exception ex) {
            MessageBox.Show("Failed to send shutdown command: " + ex.Message);
        }
    }

    private void OnCheckUpdate(object sender, EventArgs e) {
        AppendCommLog("Tray:Update", "User requested manual update check.");
        try {
            // Only the command is written; nothing on the tray side changes here.
            System.IO.File.WriteAllText(serverCmdPath, "{\"command\":\"check-update\"}");
        } catch (Exception ex) {
            MessageBox.Show("Failed to send update command: " + ex.Message);
        }
    }

    /// <summary>
    /// Keeps one settings window, creating a new one after the old was closed and disposed; the
    /// window receives this form.
    /// </summary>
    private void OnShowSettings(object sender, EventArgs e) {
        if (settingsWindow == null || settingsWindow.IsDisposed) {
            settingsWindow = new SettingsWindow(this);
        }
        settingsWindow.Show();
        settingsWindow.BringToFront();
    }

    public void UpdateSettings(bool showServer, string verbosity, int newServerInterval, int newDeadCooldown, int newUpdateCheckFrequency, int newIdleHeartbeatInterval, int newDormantHeartbeatInterval, int newIdleThreshold, int newDormantThreshold, int newTrayUpdateInterval, int newMcpBridgeInterval, int newIdentityWatcherInterval, int newQuotaFetchInterval, string newIdentityPriority, string newObvobexVisionRootFolder) {
        bool needsHardRestart = false;
        if (showServer != showServerConsole || verbosity != logLevel || newServerInterval != serverInterval ||
            newDeadCooldown != failureRetryDelay || newUpdateCheckFrequency != updateCheckFrequency ||
            newIdleHeartbeatInterval != idleHeartbeatInterval || newDormantHeartbeatInterval != dormantHeartbeatInterval ||
            newIdleThreshold != idleThreshold || newDormantThreshold != dormantThreshold || newTrayUpdateInterval != trayUpdateInterval ||
            newMcpBridgeInterval != mcpBridgeInterval || newIdentityWatcherInterval != identityWatcherInterval ||
            newQuotaFetchInterval != quotaFetchInterval) {
            needsHardRestart = true;
        }
        if (newIdentityPriority != identitySourcePriority) {
            needsHardRestart = true;
        }

        // Every setting is replaced as given and then saved; the timer period is not among them.
        showServerConsole = showServer;
        logLevel = verbosity;
        serverInterval = newServerInterval;
        failureRetryDelay = newDeadCooldown;
        updateCheckFrequency = newUpdateCheckFrequency;
        idleHeartbeatInterval = newIdleHeartbeatInterval;
        dormantHeartbeatInterval = newDormantHeartbeatInterval;
        idleThreshold = newIdleThreshold;
        dormantThreshold = newDormantThreshold;
        trayUpdateInterval = newTrayUpdateInterval;
        mcpBridgeInterval = newMcpBridgeInterval;
        identityWatcherInterval = newIdentityWatcherInterval;
        quotaFetchInterval = newQuotaFetchInterval;
        identitySourcePriority = newIdentityPriority;
        obvobexVisionRootFolder = newObvobexVisionRootFolder;

        if (dashboardWindow != null && !dashboardWindow.IsDisposed) {
            // The open dashboard gets the new root folder at once; a later dashboard receives it
            // at creation.
            dashboardWindow.UpdateVisionRootFolder(obvobexVisionRootFolder);
        }

        SaveConfig();
    }

    /// <summary>
    /// Polls the tray command file each tick. Recognised commands delete the file before acting, so
    /// each runs once; a file without a command, or with an unknown one, stays and is read again
    /// every tick. IO and parse errors are ignored until the next tick.
    /// </summary>
    private void CheckServerCommands() {
        if (!System.IO.File.Exists(trayCmdPath)) return;
        
        try {
            string json;
            using (var fs = new FileStream(trayCmdPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                using (var sr = new StreamReader(fs)) {
                    json = sr.ReadToEnd();
                }
            }
            
            if (string.IsNullOrEmpty(json)) return;
            
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var obj = serializer.Deserialize<Dictionary<string, object>>(json);
            if (obj == null || !obj.ContainsKey("command")) return;
            
            // Command names are compared in lower case, so any casing is accepted.
            string cmd = obj["command"].ToString().ToLower();
            
            if (cmd == "update-tray") {
                string targetVer = obj.ContainsKey("targetVersion") ? obj["targetVersion"].ToString() : "latest";
                try {
                    // If the delete fails the file stays and the update is seen again on the next
                    // tick.
                    System.IO.File.Delete(trayCmdPath);
                } catch {}
                
                AppendCommLog("Tray:Update", "Update to v" + targetVer + " received. Exiting for rebuild.");
                trayIcon.ShowBalloonTip(3000, "SyvaTix - Updating", "Updating to v" + targetVer + ". Restarting in a moment...", ToolTipIcon.Info);
                versionItem.Text = "Updating to v" + targetVer + "...";
                
                // The three-second delay leaves the balloon visible before the process ends with
                // exit code 99, distinct from the normal exit through Application.Exit.
                System.Windows.Forms.Timer exitTimer = new System.Windows.Forms.Timer();
                exitTimer.Interval = 3000;
                exitTimer.Tick += (s, e) => {
                    exitTimer.Stop();
                    trayIcon.Visible = false;
                    AppendCommLog("Tray:Exit", "Tray exiting for update (code 99). Target version: " + targetVer);
                    // Environment.Exit ends the process at once without the usual form shutdown,
                    // so the icon is hidden first to keep it from lingering in the notification
                    // area.
                    Environment.Exit(99);
                };
                exitTimer.Start();
            } else if (cmd == "balloon") {
                string title = obj.ContainsKey("title") ? obj["title"].ToString() : "Obvobex";
                string message = obj.ContainsKey("message") ? obj["message"].ToString() : "";
                // The timeout defaults to 3000 ms; a non-numeric value throws before the delete,
                // so the catch drops the request and the file is read again next tick.
                int timeout = obj.ContainsKey("timeout") ? Convert.ToInt32(obj["timeout"]) : 3000;
                
                try {
                    System.IO.File.Delete(trayCmdPath);
                } catch {}

                trayIcon.ShowBalloonTip(timeout, title, message, ToolTipIcon.Info);
            }
        } catch (IOException) {
        } catch {
        }
    }

    /// <summary>
    /// Prefers the nested folder under the user profile when it exists, otherwise returns the
    /// dot-folder path without creating it; both logs live there.
    /// </summary>
    private string GetBasePath() {
        string geminiPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini", "antigravity");
        if (Directory.Exists(geminiPath)) return geminiPath;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".antigravity");
    }

    /// <summary>
    /// Null is ignored, as when the domain hook's object is not an Exception. A failed log write is
    /// swallowed so the message box still appears, and the application exits afterwards. This
    /// timestamp is local round-trip time, unlike the UTC of AppendCommLog.
    /// </summary>
    private void LogUnhandledException(Exception ex) {
        if (ex == null) return;
        string logPath = Path.Combine(GetBasePath(), "obvobex_comm_log.txt");
        try {
            File.AppendAllText(logPath, string.Format("[{0}] [Tray:CRASH] {1}\n{2}\n", DateTime.Now.ToString("o"), ex.Message, ex.StackTrace));
        } catch { }

        MessageBox.Show(
            "SyvaTix encountered an error: " + ex.Message + "\nDetails logged to " + logPath,
            "Obvobex Error",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error
        );
        Application.Exit();
    }

    private void OnTimerTick(object sender, EventArgs e) {
        // Ensure tray icon remains visible and active
        if (trayIcon != null && !trayIcon.Visible) trayIcon.Visible = true;
        UpdateState();
    }

    /// <summary>
    /// Opens a status web page in the default browser through the shell; a failure shows a warning
    /// instead of throwing.
    /// </summary>
    private void OnShowStatus(object sender, EventArgs e) {
        try {
            Process.Start(new ProcessStartInfo {
                FileName = "https://statusgator.com/services/google-antigravity",
                UseShellExecute = true
            });
        } catch (Exception ex) {
            MessageBox.Show("Could not open Service Status:\n" + ex.Message, "Obvobex",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }



    /// <summary>
    /// Creates the folder on demand so appends have a place to go; if creation fails, the later
    /// append fails and is swallowed by its caller.
    /// </summary>
    private string GetCommLogPath() {
        string baseDir = GetBasePath();

        // Ensure directory exists
        if (!Directory.Exists(baseDir)) {
            try { Directory.CreateDirectory(baseDir); } catch { }
        }
        return Path.Combine(baseDir, "obvobex_comm_log.txt");
    }

    /// <summary>
    /// Writes one line per call: UTC round-trip time, the source tag in brackets and the message.
    /// Any failure is swallowed so logging never interrupts the caller.
    /// </summary>
    private void AppendCommLog(string source, string msg) {
        try {
            string line = string.Format("[{0}] [{1}] {2}\n", DateTime.UtcNow.ToString("o"), source, msg);
            File.AppendAllText(GetCommLogPath(), line);
        } catch { }
    }

    /// <summary>
    /// Creates the log with a first line when missing, so the shell always has a file to open with
    /// its associated program.
    /// </summary>
    private void OnViewCommLog(object sender, EventArgs e) {
        try {
            string path = GetCommLogPath();
            if (!File.Exists(path)) {
                File.WriteAllText(path, string.Format("[{0}] [Tray] Log created.\n", DateTime.UtcNow.ToString("o")));
            }
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        } catch (Exception ex) {
            MessageBox.Show("Could not open log:\n" + ex.Message, "Obvobex",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The same pattern for the server log; the tray only creates and opens this file.
    /// </summary>
    private void OnViewServerLog(object sender, EventArgs e) {
        try {
            string path = Path.Combine(GetBasePath(), "obvobex_server.log");
            if (!File.Exists(path)) {
                File.WriteAllText(path, string.Format("[{0}] [Server] Log created.\n", DateTime.UtcNow.ToString("o")));
            }
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        } catch (Exception ex) {
            MessageBox.Show("Could not open server log:\n" + ex.Message, "Obvobex",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OnRediscover(object sender, EventArgs e) {
        AppendCommLog("Tray:Rediscover", "User clicked Rediscover in tray menu. Sending command to server.");
        try {
            // Uses the one-slot command file, so this replaces any command still unread; success
            // and failure are both logged.
            System.IO.File.WriteAllText(serverCmdPath, "{\"command\":\"rediscover\"}");
            AppendCommLog("Tray:Rediscover", "Command written to " + serverCmdPath + " successfully.");
            trayIcon.ShowBalloonTip(2000, "Obvobex Server", "Rediscovering Antigravity state⋯", ToolTipIcon.Info);
        } catch (Exception ex) {
            AppendCommLog("Tray:Rediscover", "Error writing command: " + ex.Message);
            MessageBox.Show("Could not send rediscover command:\n" + ex.Message, "Obvobex",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Checks only the entry whose text matches ms, so the texts must stay in step with the
    /// constructor's CreateIntervalItem calls; returns early if called before the menu exists.
    /// </summary>
    private void UpdateIntervalUI(int ms) {
        if (pollingMenu == null) return;
        foreach (MenuItem item in pollingMenu.MenuItems) {
            item.Checked = false;
            if (item.Text == ".25s" && ms == 250) item.Checked = true;
            else if (item.Text == ".50s" && ms == 500) item.Checked = true;
            else if (item.Text == "1s" && ms == 1000) item.Checked = true;
            else if (item.Text == "2s" && ms == 2000) item.Checked = true;
            else if (item.Text == "3s" && ms == 3000) item.Checked = true;
            else if (item.Text == "5s" && ms == 5000) item.Checked = true;
            else if (item.Text == "10s" && ms == 10000) item.Checked = true;
        }
    }



    /// <summary>
    /// Removes old bridge folders and .obsolete entries from each Antigravity extensions directory
    /// found, copies ~/.obvobex/extension in, and updates extensions.json. Runs synchronously on
    /// the calling thread until PowerShell exits.
    /// </summary>
    public void ReloadIdeExtension() {
        AppendCommLog("Tray:Reload", "User requested IDE extension reload.");
        
        // A verbatim C# string, so each doubled quote is one double quote in PowerShell. The
        // script ends by returning how many extension roots it handled, which reaches standard
        // output.
        string ps = @"
            $ExtensionSource = Join-Path $env:USERPROFILE "".obvobex\extension""
            if (-not (Test-Path $ExtensionSource)) { throw ""Extension source not found at $ExtensionSource"" }
            $PkgJson = Get-Content (Join-Path $ExtensionSource ""package.json"") -Raw | ConvertFrom-Json
            $ExtVersion = $PkgJson.version
            $ExtID = ""obvobex.obvobex-bridge-$ExtVersion""
            $agPaths = @(
                (Join-Path $env:APPDATA ""Antigravity""),
                (Join-Path $env:USERPROFILE "".antigravity""),
                (Join-Path $env:USERPROFILE "".gemini\antigravity"")
            )
            $count = 0
            foreach ($agPath in $agPaths) {
                if (-not (Test-Path $agPath)) { continue }
                $ExtensionsDir = Join-Path $agPath ""extensions""
                if (-not (Test-Path $ExtensionsDir)) { New-Item -Path $ExtensionsDir -ItemType Directory -Force | Out-Null }
                Get-ChildItem -Path $ExtensionsDir -Filter ""obvobex.obvobex-bridge-*"" | Remove-Item -Recurse -Force -ErrorAction SilentlyContinue
                $ObsoleteFile = Join-Path $ExtensionsDir "".obsolete""
                if (Test-Path $ObsoleteFile) {
                    try {
                        $ObsData = Get-Content $ObsoleteFile -Raw | ConvertFrom-Json
                        $Props = $ObsData.PSObject.Properties | Select-Object -ExpandProperty Name
                        $Changed = $false
                        foreach ($Prop in $Props) {
                            if ($Prop -like ""obvobex.obvobex-bridge-*"") {
                                $ObsData.PSObject.Properties.Remove($Prop)
                                $Changed = $true
                            }
                        }
                        if ($Changed) { $ObsData | ConvertTo-Json -Compress | Set-Content $ObsoleteFile -Encoding UTF8 }
                    } catch {}
                }
                $ExtDest = Join-Path $ExtensionsDir $ExtID
                New-Item -Path $ExtDest -ItemType Directory -Force | Out-Null
                Copy-Item (Join-Path $ExtensionSource ""*"") $ExtDest -Recurse -Force
                $RegistryPath = Join-Path $ExtensionsDir ""extensions.json""
                if (Test-Path $RegistryPath) {
                    try {
                        $Raw = Get-Content $RegistryPath -Raw
                        [array]$List = if ([string]::IsNullOrWhiteSpace($Raw)) { @() } else { $Raw | ConvertFrom-Json }
                        $Existing = $List | Where-Object { $_.identifier.id -eq ""obvobex.obvobex-bridge"" }
                        if ($Existing) {
                            $Existing.version = $ExtVersion
                            $Existing.relativeLocation = $ExtID
                            $Existing.location.path = ""/$($ExtDest.Replace('\', '/'))""
                        } else {
                            $Entry = @{
                                identifier = @{ id = ""obvobex.obvobex-bridge""; uuid = ""9e3381e0-bc52-45af-8636-f0ca6e6e6e6e"" }
                                version = $ExtVersion
                                location = @{ '$mid' = 1; path = ""/$($ExtDest.Replace('\', '/'))""; scheme = ""file"" }
                                relativeLocation = $ExtID
                                metadata = @{ installedTimestamp = [DateTimeOffset]::Now.ToUnixTimeMilliseconds(); pinned = $true; source = ""manual""; id = ""9e3381e0-bc52-45af-8636-f0ca6e6e6e6e""; publisherId = ""obvobex""; publisherDisplayName = ""Obvobex""; targetPlatform = ""universal"" }
                            }
                            $List += $Entry
                        }
                        ConvertTo-Json -InputObject $List -Depth 10 -Compress | Set-Content $RegistryPath -Encoding UTF8
                    } catch {}
                }
                $count++
            }
            return $count
        ";
        
        // Each double quote in the script is escaped with a backslash so the whole script passes
        // as one -Command argument.
        var psi = new ProcessStartInfo {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + ps.Replace("\"", "\\\"") + "\"",
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        
        try {
            using (var p = Process.Start(psi)) {
                // Stderr is read alongside stdout, so many error lines cannot fill its pipe and
                // block the script before stdout ends.
                var errorRead = p.StandardError.ReadToEndAsync();
                // Holds the count the script returned.
                string output = p.StandardOutput.ReadToEnd();
                string error = errorRead.Result;
                p.WaitForExit();
                // Exit code 0 means the script ran through; a thrown error, such as the missing
                // source folder, gives a nonzero code, and its stderr text is logged and shown.
                if (p.ExitCode == 0) {
                    AppendCommLog("Tray:Reload", "Reload success. Output: " + output.Trim());
                    trayIcon.ShowBalloonTip(3000, "Obvobex", "IDE Extension reloaded successfully.", ToolTipIcon.Info);
                } else {
                    AppendCommLog("Tray:Reload", "Reload failed. Error: " + error);
                    MessageBox.Show("Failed to reload extension:\n" + error, "Obvobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        } catch (Exception ex) {
            AppendCommLog("Tray:Reload", "Execution error: " + ex.Message);
            MessageBox.Show("Error executing reload command:\n" + ex.Message, "Obvobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Hides the icon before exiting so it is not left behind; Application.Exit ends the message
    /// loop started in Main.
    /// </summary>
    private void OnExit(object sender, EventArgs e) {
        AppendCommLog("Tray:Exit", "Tray exiting via user request (Exit menu item).");
        trayIcon.Visible = false;
        Application.Exit();
    }

    /// <summary>
    /// Application.Run makes the form visible, so hiding it here keeps it from flashing on screen.
    /// </summary>
    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        this.Hide();
    }

    /// <summary>
    /// Turns a JSON number or numeric string into an int in 0..int.MaxValue: 3000000000 becomes
    /// int.MaxValue, -5 becomes 0, the number 2.5 rounds to 2, and null or unparsable text gives 0.
    /// </summary>
    private static int ClampToInt(object val) {
        if (val == null) return 0;
        try {
            long l = Convert.ToInt64(val);
            if (l > int.MaxValue) return int.MaxValue;
            if (l < 0) return 0;
            return (int)l;
        } catch {
            return 0;
        }
    }

    [STAThread]
    public static void Main(string[] args) {
        // The version request returns before the mutex and the UI are created.
        if (args.Length > 0 && (args[0] == "--version" || args[0] == "-v")) {
            Console.WriteLine(VERSION);
            return;
        }

        // The mutex name carries the same user/app identity as the exchange files, so a second tray
        // exits silently only when OBVOBEX_APP gives it the files of one already running.
        string appName = GetAppName();
        // The Global\ prefix makes the name visible across sessions on the machine; the mutex is
        // owned from creation, held for the whole of Application.Run and released when the using
        // block ends.
        using (var mutex = new System.Threading.Mutex(true, "Global\\SyvaTix_Mutex_" + Environment.UserName + (string.IsNullOrEmpty(appName) ? "" : "_" + appName), out bool createdNew)) {
            if (!createdNew) return;
            // Blocks until Application.Exit ends the message loop.
            Application.Run(new SyvaTix());
        }
    }
}
