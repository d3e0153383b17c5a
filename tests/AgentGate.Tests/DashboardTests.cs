namespace AgentGate.Tests;

/// <summary>
/// The dashboard in this process, under Xvfb, for the test run's fresh HOME.
/// </summary>
public class DashboardTests
{
    [Fact]
    public void DashboardListsTheAgentsAndHidesToTheTrayOnClose()
    {
        var data = Path.Combine(Path.GetTempPath(), "agentgate-" + Guid.NewGuid().ToString("N"));
        using var dashboard = new Dashboard(new Store(data), data);
        dashboard.Show();
        Application.DoEvents();
        Assert.Equal("AgentGate for Windows", dashboard.Text);
        var tabs = dashboard.Controls.OfType<TabControl>().Single();
        Assert.Equal(["Agents", "Activity", "File snapshots", "License"], tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        var agents = tabs.TabPages[0].Controls.OfType<ListView>().Single();
        Assert.Equal(["Claude Code|Can create hooks", "Codex CLI|Can create hooks", "Gemini CLI|Can create hooks", "Claude Desktop|Config missing"],
            agents.Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + "|" + i.SubItems[1].Text));
        dashboard.Close();
        Assert.False(dashboard.Visible || dashboard.IsDisposed);
        Directory.Delete(data, true);
    }
}
