using System.Text.Json.Nodes;

namespace AgentGate.Tests;

/// <summary>
/// The rules that the jobs rest on, called in this process on a store of its own.
/// </summary>
public sealed class RuleTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "agentgate-" + Guid.NewGuid().ToString("N"));
    readonly string project;
    readonly Store store;

    public RuleTests()
    {
        project = Directory.CreateDirectory(Path.Combine(root, "project", ".git")).Parent!.FullName;
        store = new Store(Path.Combine(root, "data"));
    }

    public void Dispose() => Directory.Delete(root, true);

    Assessment Assess(string tool, JsonNode input) => Firewall.Assess(store, tool, input, project);
    string InProject(string name) => Path.Combine(project, name);

    [Fact]
    public void ShellCommandsSkipReviewOnlyWhenWhollyReadOnly()
    {
        Assert.False(Assess("Bash", new JsonObject { ["command"] = " git status --short " }).Review);
        Assert.True(Assess("run_shell_command", new JsonObject { ["command"] = "ls; rm x" }).Review);
        Assert.Throws<IOException>(() => Assess("Bash", new JsonObject { ["command"] = " " }));
    }

    [Fact]
    public void ReadsAreReviewedWhenSensitiveOutsideTheProjectOrInTheData()
    {
        Assert.False(Assess("Read", new JsonObject { ["file_path"] = "src/a.cs" }).Review);
        Assert.True(Assess("Read", new JsonObject { ["file_path"] = ".env.local" }).Review);
        Assert.True(Assess("read_file", new JsonObject { ["absolute_path"] = Path.Combine(root, "other.txt") }).Review);
        Assert.True(Assess("Read", new JsonObject { ["file_path"] = Path.Combine(store.Root, "activity.jsonl") }).Review);
    }

    [Fact]
    public void EditsNameTheirFilesAndAreReviewedWhenSensitiveOrOutside()
    {
        var edit = Assess("Write", new JsonObject { ["file_path"] = "myenv/a.txt" });
        Assert.Equal((false, "File edit", InProject(Path.Combine("myenv", "a.txt"))), (edit.Review, edit.Reason, Assert.Single(edit.Files)));
        Assert.True(Assess("replace", new JsonObject { ["file_path"] = "keys/server.pem" }).Review);
        var patch = Assess("apply_patch", JsonValue.Create("*** Update File: a.txt\n*** Move to: ../b.txt\n")!);
        Assert.Equal((true, 2), (patch.Review, patch.Files.Count));
        Assert.Throws<IOException>(() => Assess("apply_patch", new JsonObject { ["patch"] = "nothing" }));
        Assert.Throws<IOException>(() => Assess("Edit", new JsonObject { ["file_path"] = Path.Combine(store.Root, "freeze") }));
        Assert.Throws<IOException>(() => Firewall.Assess(store, "Edit", new JsonObject { ["file_path"] = "a.txt" }, "project"));
        Assert.True(Assess("WebFetch", new JsonObject()).Review);
    }

    [Fact]
    public void DecideAsksOnlyForReviewAndAFreezeOverridesTheAnswer()
    {
        var asked = 0;
        Func<string, Assessment, bool> yes = (_, _) => { asked++; return true; };
        Assessment Check(bool review, params string[] files) => new("Tool", "Reason", review, project, [.. files], "");
        Assert.True(Firewall.Decide(store, "claude", Check(false), yes));
        Assert.Equal(0, asked);
        Assert.False(Firewall.Decide(store, "claude", Check(true, InProject("a.txt")), (_, _) => false));
        Assert.Empty(store.Snapshots());
        Assert.True(Firewall.Decide(store, "claude", Check(true, InProject("a.txt")), yes));
        Assert.Single(store.Snapshots());
        Assert.False(Firewall.Decide(store, "claude", Check(true), (_, _) => { store.Freeze(true); return true; }));
        Assert.False(Firewall.Decide(store, "claude", Check(false), yes));
        Assert.Equal(1, asked);
        Assert.Equal(["Panic freeze", "Panic freeze", "Panic freeze", "Reason · snapshot " + store.Snapshots().Single().Id, "Reason", "Reason"],
            store.Recent().Select(e => e.Tool == "Panic freeze" ? e.Tool : e.Detail));
        Assert.Equal(["Blocked", "Blocked", "On", "Allow once", "Blocked", "Allowed"], store.Recent().Select(e => e.Result));
    }

    [Fact]
    public void ShieldMasksKeysAndTokensAndScrubLeavesItsInput()
    {
        var key = "-----BEGIN OPENSSH PRIVATE KEY-----\nabc\n-----END OPENSSH PRIVATE KEY-----";
        Assert.Equal("[REDACTED] then [REDACTED] and sk-short", Shield.Mask(key + " then ghp_" + new string('a', 24) + " and sk-short"));
        var input = new JsonObject { ["a"] = new JsonArray("AKIAABCDEFGHIJKLMNOP xoxb-1234567890123456", 5) };
        var count = 1;
        var scrubbed = Shield.Scrub(input, ref count);
        Assert.Equal((3, """{"a":["[REDACTED] [REDACTED]",5]}"""), (count, scrubbed!.ToJsonString()));
        Assert.Contains("AKIA", input.ToJsonString());
    }

    [Fact]
    public void UnprotectKeepsLaterUserEditsAndSkipsUnwrappableServers()
    {
        var path = Path.Combine(root, "settings.json");
        File.WriteAllText(path, """{"mcpServers":{"a":{"command":"run.bat"},"b":{"command":"npx.cmd","args":["pkg"]},"c":{"command":"tool.cmd"}}}""");
        var agent = new AgentConfig("gemini", "Gemini CLI", path, true, true);
        var config = new ConfigManager(store, "agentgate.exe");
        config.Apply(agent, true);
        var protectedConfig = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal(["run.bat", "agentgate.exe", "tool.cmd"], protectedConfig["mcpServers"]!.AsObject().Select(p => (string)p.Value!["command"]!));
        protectedConfig["theme"] = "dark";
        File.WriteAllText(path, protectedConfig.ToJsonString());
        config.Apply(agent, false);
        Assert.False(config.Managed(agent));
        var restored = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        Assert.Equal(("dark", false), ((string)restored["theme"]!, restored.ContainsKey("hooks")));
        Assert.Equal("""{"command":"npx.cmd","args":["pkg"]}""", restored["mcpServers"]!["b"]!.ToJsonString());
    }

    [Fact]
    public void SnapshotsNameOneTo128FilesKeepFiftyAndRestoreAbsentFilesByDeleting()
    {
        Assert.Throws<IOException>(() => store.Capture("claude", project, []));
        Assert.Throws<IOException>(() => store.Capture("claude", project, Enumerable.Range(0, 129).Select(i => InProject(i + ".txt"))));
        Assert.Throws<IOException>(() => store.Capture("claude", project, [project]));
        var created = InProject("new.txt");
        var before = store.Capture("claude", project, [created]);
        File.WriteAllText(created, "made later");
        store.Restore(before, Assert.Single(before.Files));
        Assert.False(File.Exists(created));
        for (var i = 0; i < 50; i++) store.Capture("claude", project, [created]);
        Assert.Equal(50, store.Snapshots().Count());
        Assert.DoesNotContain(store.Snapshots(), s => s.Id == before.Id);
        Assert.False(Store.Within(store.Root + "2", store.Root) || Store.Within(store.Root, store.Root));
    }

    [Fact]
    public void McpMessagesMustBeAnObjectOrANonEmptyArrayOfObjects()
    {
        Assert.Equal(2, Mcp.Messages(JsonNode.Parse("""[{"id":1},{"id":2}]""")!).Count());
        Assert.Throws<InvalidDataException>(() => Mcp.Messages(new JsonArray()));
        Assert.Throws<InvalidDataException>(() => Mcp.Messages(JsonNode.Parse("""[{"id":1},2]""")!));
    }
}
