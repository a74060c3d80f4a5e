/*
 * Shows the workspace list and quota text held in a JSON state file, in a window with two tabs.
 * The constructor builds both tabs and fills the task list once from an empty list, so at first
 * only the root label has content. RefreshState reads the file and keeps the name and status pairs
 * in the workspaces field. It puts the quota text in its label, then FillTasks rebuilds the rows.
 * UpdateVisionRootFolder reruns FillTasks on the kept pairs without reading again, and a read that
 * fails at any step changes nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public class DashboardWindow : Form
{
    string visionRootFolder;
    TabControl tabs;
    TabPage tabTasks;
    TabPage tabQuota;
    Label lblRoot;
    ListView lstWorkspaces;
    Label lblQuota;
    // Name and status of each workspace from the last good state read, kept so that a new Dev
    // Root Folder can refill the folder column without another read.
    List<string[]> workspaces = new List<string[]>();

    public DashboardWindow(string visionRootFolder)
    {
        this.visionRootFolder = visionRootFolder;
        this.Text = "Antares - Dashboard";
        Size = new System.Drawing.Size(720, 480);
        this.BackColor = SettingsWindow.BG;
        this.ForeColor = SettingsWindow.TextMain;
        StartPosition = FormStartPosition.CenterScreen;
        this.Font = new System.Drawing.Font("Segoe UI", 9);

        BuildUI();
    }

    void BuildUI()
    {
        tabs = new TabControl { Dock = DockStyle.Fill };
        tabTasks = new TabPage("Tasks") { BackColor = SettingsWindow.BG, ForeColor = SettingsWindow.TextMain, Padding = new Padding(10) };
        tabQuota = new TabPage("Quota") { BackColor = SettingsWindow.BG, ForeColor = SettingsWindow.TextMain, Padding = new Padding(10) };
        tabs.TabPages.Add(tabTasks);
        tabs.TabPages.Add(tabQuota);
        this.Controls.Add(tabs);

        lstWorkspaces = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BackColor = SettingsWindow.PanelBG, ForeColor = SettingsWindow.TextMain, BorderStyle = BorderStyle.None };
        lstWorkspaces.Columns.Add("Workspace", 180);
        lstWorkspaces.Columns.Add("Status", 100);
        lstWorkspaces.Columns.Add("Folder", 400);
        tabTasks.Controls.Add(lstWorkspaces);
        // Added after the list so that docking places it above the list.
        lblRoot = new Label { Dock = DockStyle.Top, Height = 30, ForeColor = SettingsWindow.TextMuted };
        tabTasks.Controls.Add(lblRoot);

        lblQuota = new Label { Dock = DockStyle.Fill, ForeColor = SettingsWindow.TextMain, Font = new System.Drawing.Font("Segoe UI", 11) };
        tabQuota.Controls.Add(lblQuota);

        // Runs last, since it writes to lblRoot and lstWorkspaces, which must already exist by
        // this point.
        FillTasks();
    }

    public void SwitchTab(bool isTasks)
    {
        tabs.SelectedTab = isTasks ? tabTasks : tabQuota;
    }

    public void UpdateVisionRootFolder(string folder)
    {
        visionRootFolder = folder;
        FillTasks();
    }

    public void RefreshState(string statePath)
    {
        try
        {
            string json;
            // Read like the tray's UpdateState, so the server may hold the file open meanwhile.
            using (var fs = new FileStream(statePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var sr = new StreamReader(fs))
                {
                    json = sr.ReadToEnd();
                }
            }
            // An empty file returns before the workspaces field or the label is touched, so the
            // window keeps its last state.
            if (string.IsNullOrEmpty(json)) return;
            var state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            if (state == null) return;

            var list = new List<string[]>();
            object raw = state.ContainsKey("workspaces") ? state["workspaces"] : null;
            // The array may come back as object[] or as ArrayList. A missing key or any other
            // value gives no items, and the empty list then clears every row when FillTasks runs.
            object[] items = raw as object[] ?? (raw is ArrayList ? ((ArrayList)raw).ToArray() : new object[0]);
            foreach (object wsObj in items)
            {
                var ws = wsObj as Dictionary<string, object>;
                // Entries that are not objects, such as a bare string, are skipped and make no
                // row.
                if (ws == null) continue;
                // A missing name shows as "?" and a missing status as empty text.
                list.Add(new string[] { ws.ContainsKey("name") ? ws["name"].ToString() : "?", ws.ContainsKey("status") ? ws["status"].ToString() : "" });
            }

            // Each QuotaLine call returns empty text when its percent key is absent or null, so
            // either model line can drop out on its own.
            string quota = QuotaLine(state, "Gemini", "geminiPct", "geminiRefresh") + QuotaLine(state, "Claude", "cloudPct", "cloudRefresh");
            // With neither percent key, the label falls back to the credits value: {"credits":5}
            // shows "Quota: 5", and a state without credits shows "Quota: 0".
            if (quota == "")
            {
                quota = "Quota: " + (state.ContainsKey("credits") ? state["credits"].ToString() : "0");
            }

            // The field and the label change only here, after all parsing, so a throw earlier
            // leaves the old rows and text in place.
            workspaces = list;
            lblQuota.Text = quota;
            FillTasks();
        }
        catch
        {
            // A missing, half-written or malformed state file leaves the window as it was.
        }
    }

    /// <summary>
    /// Builds one quota line that ends in a blank line, so two lines stack with a gap. A percent of
    /// 80 with no parsable refresh gives model + ": 80% remaining, refreshes N/A" and two newlines.
    /// A refresh time is shown in local time, and ToLocalTime takes a time without a zone as UTC.
    /// </summary>
    string QuotaLine(Dictionary<string, object> state, string model, string pctKey, string refreshKey)
    {
        if (!state.ContainsKey(pctKey) || state[pctKey] == null) return "";
        string refresh = "N/A";
        DateTime at;
        if (state.ContainsKey(refreshKey) && state[refreshKey] != null && DateTime.TryParse(state[refreshKey].ToString(), out at))
        {
            refresh = at.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }
        return model + ": " + state[pctKey] + "% remaining, refreshes " + refresh + "\n\n";
    }

    void FillTasks()
    {
        // With no root, the label says so and every folder cell is left empty.
        bool hasRoot = !string.IsNullOrEmpty(visionRootFolder);
        lblRoot.Text = hasRoot ? "Dev Root Folder: " + visionRootFolder : "Dev Root Folder: (not set)";
        // BeginUpdate and EndUpdate make the list redraw once, after all rows are added.
        lstWorkspaces.BeginUpdate();
        lstWorkspaces.Items.Clear();
        foreach (string[] ws in workspaces)
        {
            string folder = hasRoot ? Path.Combine(visionRootFolder, ws[0]) : "";
            // The folder cell stays empty unless a folder with the workspace's name exists under
            // the root. With no root the path is empty, and Directory.Exists returns false for it.
            lstWorkspaces.Items.Add(new ListViewItem(new string[] { ws[0], ws[1], Directory.Exists(folder) ? folder : "" }));
        }
        lstWorkspaces.EndUpdate();
    }
}
