/*
 * Runs a Windows Forms dashboard that lists agent configurations and installs or removes this
 * program's entries in them. It also shows audit activity and file snapshots, toggles a freeze on
 * tool calls and handles license activation. It also defines a helper that masks credential-shaped
 * text in plain strings and JSON trees. After the window is shown, a two-second timer drives two
 * independent refreshes. The feed refresh rereads the store only when the audit file's length has
 * changed. The license refresh runs at most once a minute. Reload forces the next feed refresh by
 * resetting the remembered audit length to -1.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AgentGate;

/// <summary>
/// A user close only hides the window to the tray; only the tray's exit item sets quitting, so the
/// form really closes and FormClosed disposes the timer, tray icon and menu.
/// </summary>
internal sealed class Dashboard : Form
{
    private readonly Store store;
    private readonly ConfigManager config;
    private readonly AgentConfig[] agents;
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Columns are given as alternating header text and pixel width, which List reads in pairs.
    /// </summary>
    private readonly ListView connections = List("Agent", 155, "Protection", 175, "Configuration file", 460);
    private readonly ListView activity = List("Time", 145, "Agent", 100, "Tool", 150, "Decision", 110, "Detail", 320);
    private readonly ListView snapshots = List("Captured", 155, "Agent", 110, "File", 450);
    private readonly Button freeze = new() { AutoSize = true };
    private readonly Label notice = new() { AutoSize = true, Padding = new(4, 3, 4, 3) };
    private readonly NotifyIcon tray;
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 2000 };
    private readonly ToolStripMenuItem freezeMenu = new();
    private readonly Label licenseStatus = new() { AutoSize = true, Padding = new(5) };
    /// <summary>
    /// Set while a license check is awaiting, so ticks that arrive meanwhile skip instead of
    /// starting overlapping checks.
    /// </summary>
    private bool refreshingLicense;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first call after Shown always checks.
    /// </summary>
    private DateTime nextLicenseCheck;
    /// <summary>
    /// Audit file length at the last repaint; -1 forces a repaint and also suppresses the secret
    /// alert on that first fill.
    /// </summary>
    private long activitySize = -1;
    private bool quitting;

    internal Dashboard(Store store, string? dataOverride)
    {
        this.store = store;
        config = new ConfigManager(store, Environment.ProcessPath, dataOverride);
        agents = AgentConfig.Discover(null);
        Text = "AgentGate for Windows";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath)!;
        Size = new(955, 605);
        MinimumSize = new(720, 420);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new("Segoe UI", 10F);

        var header = new Panel { Dock = DockStyle.Top, Height = 85, BackColor = System.Drawing.Color.FromArgb(20, 43, 38) };
        header.Controls.Add(new PictureBox { Image = Icon?.ToBitmap(), Location = new(18, 24), Size = new(40, 40), SizeMode = PictureBoxSizeMode.Zoom });
        header.Controls.Add(new Label { Text = "AgentGate", Location = new(70, 11), AutoSize = true, ForeColor = System.Drawing.Color.White, Font = new("Segoe UI", 20F, System.Drawing.FontStyle.Bold) });
        header.Controls.Add(new Label { Text = "Windows agent controls", Location = new(73, 52), AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(195, 216, 200) });
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 35, BackColor = System.Drawing.Color.WhiteSmoke };
        bottom.Controls.Add(licenseStatus);
        bottom.Controls.Add(notice);

        var licenses = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(16) };
        licenses.Controls.Add(new Label { Text = "Enter the AgentGate for Windows key from your Contoso purchase email.", AutoSize = true });
        var purchaseKey = new TextBox { Width = 360, MaxLength = 64, UseSystemPasswordChar = true, AccessibleName = "Windows purchase key" };
        licenses.Controls.Add(purchaseKey);
        var activate = new Button { Text = "Activate this PC", AutoSize = true };
        // The button stays disabled until activation finishes, so a second click cannot start
        // another activation; the key box is cleared only when Activate returns without throwing.
        activate.Click += async (_, _) =>
        {
            activate.Enabled = false;
            try { await WindowsLicense.Activate(purchaseKey.Text); purchaseKey.Clear(); licenseStatus.Text = WindowsLicense.Current().Label; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Windows activation", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { activate.Enabled = true; }
        };
        licenses.Controls.Add(activate);
        AddButton(licenses, "Buy a Windows license", () => Process.Start(new ProcessStartInfo(WindowsLicense.BuyUrl) { UseShellExecute = true }));
        licenses.Controls.Add(new Label { AutoSize = true, MaximumSize = new(580, 0), Text = "Three-day trial. An activated PC can work offline for up to three days between license checks. If the trial or license check expires, protected tool calls are blocked. Unprotect and file recovery remain available." });
        var licensePage = new TabPage("License");
        licensePage.Controls.Add(licenses);

        var connectionButtons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new(4) };
        AddButton(connectionButtons, "Protect", () => Change(true));
        AddButton(connectionButtons, "Unprotect", () => Change(false));
        AddButton(connectionButtons, "Refresh", Reload);
        freeze.Click += (_, _) => Safe(ToggleFreeze);
        connectionButtons.Controls.Add(freeze);
        Page("Agents", connections, connectionButtons);
        Page("Activity", activity, null);
        var fileButtons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new(4) };
        AddButton(fileButtons, "Restore selected file…", Restore);
        Page("File snapshots", snapshots, fileButtons);
        tabs.TabPages.Add(licensePage);

        Controls.Add(tabs);
        Controls.Add(header);
        Controls.Add(bottom);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open AgentGate", null, (_, _) => Reveal());
        menu.Items.Add(freezeMenu);
        freezeMenu.Click += (_, _) => Safe(ToggleFreeze);
        menu.Items.Add("Exit dashboard", null, (_, _) => { quitting = true; Close(); });
        tray = new NotifyIcon { Icon = Icon, Text = "AgentGate", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (_, _) => Reveal();
        // Only user-initiated closes are turned into a hide; Windows shutdown or other close
        // reasons still close the form.
        FormClosing += (_, e) => { if (!quitting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        FormClosed += (_, _) => { refresh.Dispose(); tray.Dispose(); menu.Dispose(); };
        // The feed refresh swallows its own errors into the status line, so a failing read does
        // not raise a dialog every two seconds.
        refresh.Tick += (_, _) =>
        {
            try { UpdateFeed(); }
            catch (Exception) { notice.Text = "Activity is temporarily unavailable."; }
        };
        refresh.Tick += async (_, _) => await UpdateLicense();
        // Reload runs before the timer starts, so the first tick compares against a real audit
        // length rather than -1.
        Shown += async (_, _) => { Safe(Reload); refresh.Start(); await UpdateLicense(); };
    }

    /// <summary>
    /// Shows the cached status at once, then replaces it with the refreshed one. Tick and Shown
    /// handlers run on the UI thread, so the plain bool is enough to guard the await. The next
    /// check is scheduled a minute out even when the refresh throws.
    /// </summary>
    private async Task UpdateLicense()
    {
        if (refreshingLicense || DateTime.UtcNow < nextLicenseCheck) return;
        refreshingLicense = true;
        try { licenseStatus.Text = WindowsLicense.Current().Label; licenseStatus.Text = (await WindowsLicense.Refresh(false)).Label; }
        catch (Exception) { licenseStatus.Text = "License check unavailable"; }
        finally { refreshingLicense = false; nextLicenseCheck = DateTime.UtcNow.AddMinutes(1); }
    }

    /// <summary>
    /// Expects strictly alternating string and int arguments. An odd count throws
    /// IndexOutOfRangeException, and a wrong type throws InvalidCastException.
    /// </summary>
    private static ListView List(params object[] columns)
    {
        var view = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.None };
        for (int i = 0; i < columns.Length; i += 2) view.Columns.Add((string)columns[i], (int)columns[i + 1]);
        return view;
    }

    /// <summary>
    /// The toolbar is added after the list, so in WinForms docking order it claims the top edge
    /// first and the list fills what remains.
    /// </summary>
    private void Page(string name, ListView list, Control? toolbar)
    {
        var page = new TabPage(name) { Padding = new(10), BackColor = System.Drawing.Color.White };
        page.Controls.Add(list);
        if (toolbar != null) page.Controls.Add(toolbar);
        tabs.TabPages.Add(page);
    }

    private void AddButton(Control parent, string title, Action action)
    {
        var button = new Button { Text = title, AutoSize = true };
        button.Click += (_, _) => Safe(action);
        parent.Controls.Add(button);
    }

    /// <summary>
    /// Every button action goes through here, so an exception becomes a warning box owned by this
    /// window instead of an unhandled UI exception.
    /// </summary>
    private void Safe(Action action)
    {
        try { action(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void Reveal()
    {
        Show(); WindowState = FormWindowState.Normal; Activate();
        Safe(Reload);
    }

    /// <summary>
    /// The selection is restored by comparing each item's Tag with the previously selected agent,
    /// so it survives the list rebuild.
    /// </summary>
    private void Reload()
    {
        object? selected = connections.SelectedItems.Count > 0 ? connections.SelectedItems[0].Tag : null;
        connections.Items.Clear();
        foreach (var agent in agents)
        {
            // The first matching state wins. A managed agent reads "Installation recorded" even if
            // its file is gone, and a missing file reads "Can create hooks" only when Hooks is
            // set.
            string state = config.Managed(agent) ? "Installation recorded" : File.Exists(agent.Path) ? "Available" : agent.Hooks ? "Can create hooks" : "Config missing";
            var item = new ListViewItem([agent.Name, state, Path.GetFullPath(agent.Path)]) { Tag = agent };
            connections.Items.Add(item);
            if (Equals(selected, agent)) item.Selected = true;
        }
        // Resetting to -1 makes UpdateFeed repaint even when the audit length is unchanged.
        activitySize = -1;
        UpdateFeed();
    }

    /// <summary>
    /// The freeze labels are refreshed on every tick. The activity and snapshot lists are rebuilt
    /// only when the audit file's byte length differs from the last repaint, and a missing file
    /// counts as length 0.
    /// </summary>
    private void UpdateFeed()
    {
        bool frozen = store.Frozen;
        freezeMenu.Text = freeze.Text = frozen ? "Resume tools" : "Panic freeze";
        long auditLength = File.Exists(store.Audit) ? new FileInfo(store.Audit).Length : 0;
        if (auditLength == activitySize) return;
        var all = store.Recent().ToArray();
        var files = store.Snapshots().ToArray();
        // The alert fires only on a refresh after the first and only for the first entry returned.
        // For example, a later tick whose first entry has Result "Secret redacted" pops a balloon,
        // while the initial fill with the same entry does not.
        bool showAlert = activitySize >= 0 && all.FirstOrDefault()?.Result is "Secret detected" or "Secret redacted";
        if (showAlert) tray.ShowBalloonTip(4500, "AgentGate Secret Shield", all[0].Agent + " · " + all[0].Tool + " · " + all[0].Detail, ToolTipIcon.Warning);
        activity.Items.Clear();
        foreach (var entry in all) activity.Items.Add(new ListViewItem([entry.Time.LocalDateTime.ToString("g"), entry.Agent, entry.Tool, entry.Result, entry.Detail]));
        snapshots.Items.Clear();
        // Each saved file becomes its own row, tagged with its snapshot and file as a tuple that
        // Restore unpacks.
        foreach (var snapshot in files)
            foreach (var saved in snapshot.Files)
                snapshots.Items.Add(new ListViewItem([snapshot.Time.LocalDateTime.ToString("g"), snapshot.Agent, saved.Target]) { Tag = (snapshot, saved) });
        notice.Text = frozen ? "Panic freeze is on. Protected tool calls are blocked." : $"{agents.Count(config.Managed)} managed connections · Select an agent to change its configuration.";
        // Stored last, so if anything above throws, the old length remains and the next tick
        // retries the full rebuild.
        activitySize = auditLength;
    }

    private void ToggleFreeze() { store.Freeze(!store.Frozen); UpdateFeed(); }
    private void Change(bool add)
    {
        // Only protecting needs a valid license; unprotecting still works. The last tab is the
        // License page because it is added after the three list pages.
        if (add && !WindowsLicense.Current().Allowed) { tabs.SelectedTab = tabs.TabPages[^1]; return; }
        if (connections.SelectedItems.Count == 0) { notice.Text = "Select an agent first."; return; }
        var agent = (AgentConfig)connections.SelectedItems[0].Tag!;
        // Removal is refused unless the configuration manager has an installation record for this
        // agent.
        if (!add && !config.Managed(agent)) { notice.Text = "AgentGate has no installation record for this configuration."; return; }
        if (add && !agent.Hooks && !File.Exists(agent.Path)) { notice.Text = "No local MCP configuration found."; return; }
        string change = add ? "Install" : "Remove";
        if (MessageBox.Show(this, change + " AgentGate’s entries in:\n\n" + Path.GetFullPath(agent.Path), agent.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
        config.Apply(agent, add); Reload();
        // Managed is rechecked after Apply. If an install leaves no record, the message reports no
        // eligible servers, and one agent Id gets its own restart instructions.
        notice.Text = add && config.Managed(agent) ? agent.Id == "codex" ? "Restart Codex, then review and trust the new hooks with /hooks." : "Restart the agent to load its configuration." : add ? "No eligible local MCP servers found." : "Configuration restored. Restart the agent.";
    }

    /// <summary>
    /// A saved file with no Copy means the target did not exist when the snapshot was taken, so
    /// restoring removes it rather than writing contents.
    /// </summary>
    private void Restore()
    {
        if (snapshots.SelectedItems.Count == 0) { notice.Text = "Select a file snapshot first."; return; }
        var (snapshot, saved) = ((Snapshot, SavedFile))snapshots.SelectedItems[0].Tag!;
        string action = saved.Copy == null ? "Remove the file created after this snapshot" : "Replace the file with its saved contents";
        if (MessageBox.Show(this, action + "?\n\n" + saved.Target + "\n\nAgentGate will save the current state first.", "Restore file",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        store.Restore(snapshot, saved); Reload();
    }
}

internal static class Shield
{
    /// <summary>
    /// Matches PEM-style private key blocks lazily, so two blocks do not merge into one match, plus
    /// several token formats recognised by fixed prefixes and minimum lengths inside word
    /// boundaries. Any match taking over two seconds throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex Credentials = new("-----BEGIN (?:[A-Z0-9 ]+ )?PRIVATE KEY-----[\\s\\S]*?-----END (?:[A-Z0-9 ]+ )?PRIVATE KEY-----|" + "\\b(?:AKIA|ASIA)[A-Z0-9]{16}\\b|" + "\\b(?:sk_(?:live|test)_[A-Za-z0-9]{12,}|sk-(?:proj-)?[A-Za-z0-9_-]{20,}|" + "gh[pousr]_[A-Za-z0-9]{20,}|github_pat_[A-Za-z0-9_]{20,}|xox[baprs]-[A-Za-z0-9-]{16,}|" + "AIza[A-Za-z0-9_-]{35})\\b", RegexOptions.Compiled, TimeSpan.FromSeconds(2));

    internal static string Mask(string s) => Credentials.Replace(s, "[REDACTED]");

    /// <summary>
    /// Builds a new tree instead of editing the input. Each string is rewritten, and its number of
    /// replacements is added to count, so a string with two matches adds 2. Non-string values are
    /// deep-cloned because a node that already has a parent cannot be attached to the copy, and a
    /// null node returns null.
    /// </summary>
    internal static JsonNode? Scrub(JsonNode? node, ref int count)
    {
        if (node is JsonValue value && value.TryGetValue<string>(out var s))
        {
            int hits = 0;
            string result = Credentials.Replace(s, _ => { hits++; return "[REDACTED]"; });
            count += hits;
            return JsonValue.Create(result);
        }
        if (node is JsonObject obj)
        {
            var copy = new JsonObject();
            foreach (var pair in obj) copy[pair.Key] = Scrub(pair.Value, ref count);
            return copy;
        }
        if (node is JsonArray array)
        {
            var copy = new JsonArray();
            foreach (var item in array) copy.Add(Scrub(item, ref count));
            return copy;
        }
        return node?.DeepClone();
    }
}
/// <summary>
/// Plain immutable data with no behavior of its own.
/// </summary>
internal sealed record Assessment(string Tool, string Reason, bool Review, string Project, List<string> Files, string Preview);
