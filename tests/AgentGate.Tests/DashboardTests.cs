namespace AgentGate.Tests;

/// <summary>
/// The dashboard in this process, under Xvfb, for the test run's fresh HOME.
/// </summary>
public class DashboardTests
{
    [Fact]
    public void DashboardListsAgentsActivityAndSnapshotsAndHidesToTheTrayOnClose()
    {
        var data = Path.Combine(Path.GetTempPath(), "agentgate-" + Guid.NewGuid().ToString("N"));
        var store = new Store(data);
        var file = Path.Combine(Path.GetTempPath(), "agentgate-" + Guid.NewGuid().ToString("N") + ".txt");
        store.Capture("claude", Path.GetTempPath(), [file]);
        store.Log("claude", "Bash", "Allowed", "first");
        store.Log("codex", "Bash", "Blocked", "second");
        using var dashboard = new Dashboard(store, data);
        dashboard.Show();
        Application.DoEvents();
        Assert.Equal("AgentGate for Windows", dashboard.Text);
        var tabs = dashboard.Controls.OfType<TabControl>().Single();
        ListView List(int page) => tabs.TabPages[page].Controls.OfType<ListView>().Single();
        Assert.Equal(["Agents", "Activity", "File snapshots", "License"], tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        Assert.Equal(["Claude Code|Can create hooks", "Codex CLI|Can create hooks", "Gemini CLI|Can create hooks", "Claude Desktop|Config missing"],
            List(0).Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + "|" + i.SubItems[1].Text));
        Assert.Equal(["second", "first"], List(1).Items.Cast<ListViewItem>().Select(i => i.SubItems[4].Text));
        Assert.Equal(file, Assert.Single(List(2).Items.Cast<ListViewItem>()).SubItems[2].Text);
        dashboard.Close();
        Assert.False(dashboard.Visible || dashboard.IsDisposed);
        Directory.Delete(data, true);
    }
}
