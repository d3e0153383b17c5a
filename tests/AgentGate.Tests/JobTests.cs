using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace AgentGate.Tests;

/// <summary>
/// One test a job of JOBS.md, through Program.Main in a child process of a new user.
/// </summary>
public class JobTests
{
    static JsonObject Call(string tool, string cwd, JsonObject input) => new() { ["tool_name"] = tool, ["tool_input"] = input, ["cwd"] = cwd };
    static JsonObject Shell(string command, string cwd) => Call("Bash", cwd, new() { ["command"] = command });

    [Fact]
    public void LicenseStatusShowsTheTrialOfANewUser()
    {
        using var s = new Sandbox();
        var status = s.Run(null, "license", "status");
        Assert.Equal((0, "Trial · 3 days left"), (status.Code, status.Out.Trim()));
    }

    [Fact]
    public void LicenseActivateReportsTheServersRefusalAndKeepsTheTrial()
    {
        using var s = new Sandbox();
        var empty = s.Run("\n", "license", "activate");
        Assert.Equal((2, "AgentGate: Enter the Windows purchase key from your Syvalix email."), (empty.Code, empty.Err.Trim()));

        var registry = Path.Combine(s.Home, "registry");
        var cryptography = Directory.CreateDirectory(Path.Combine(registry, "LocalMachine", "software", "microsoft", "cryptography")).FullName;
        File.WriteAllText(Path.Combine(cryptography, "values.xml"), $"<values><value name=\"MachineGuid\" type=\"string\">{Guid.NewGuid()}</value></values>");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Sandbox.Repo, "stubs", "license_server.py")}\" {port}")
            { UseShellExecute = false, RedirectStandardError = true })!;
        try
        {
            for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(100))
                try { using var probe = new TcpClient("127.0.0.1", port); break; }
                catch (SocketException) when (waited.ElapsedMilliseconds < 10000) { }
            s.Variables["AGENTGATE_LICENSE_URL"] = $"http://127.0.0.1:{port}/";
            s.Variables["MONO_REGISTRY_PATH"] = registry;
            var refused = s.Run("SOME-KEY\n", "license", "activate");
            Assert.Equal((2, "AgentGate: This licence server stand-in refuses every key."), (refused.Code, refused.Err.Trim()));
            Assert.Equal("Trial · 3 days left", s.Run(null, "license", "status").Out.Trim());
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void PreHookPassesSafeCallsSnapshotsEditsAndBlocksTheRest()
    {
        using var s = new Sandbox();
        var project = s.Project();
        Assert.Equal(0, s.Hook("claude", "pre", Shell("git status", project)).Code);
        Assert.Equal(0, s.Hook("gemini", "pre", new() { ["tool_name"] = "read_file", ["tool_args"] = new JsonObject { ["absolute_path"] = Path.Combine(project, "a.txt") }, ["cwd"] = project }).Code);
        Assert.Equal(0, s.Hook("claude", "pre", Call("Write", project, new() { ["file_path"] = "a.txt", ["content"] = "new" })).Code);
        var own = s.Hook("claude", "pre", Call("Write", project, new() { ["file_path"] = Path.Combine(s.Data, "freeze") }));
        Assert.Equal((2, "AgentGate: AgentGate's own data is protected."), (own.Code, own.Err.Trim()));
        var risky = s.Hook("claude", "pre", Shell("rm -rf build", project));
        Assert.Equal((2, "AgentGate blocked Bash. Approval was declined, unavailable, or timed out."), (risky.Code, risky.Err.Trim()));
        var codex = s.Hook("codex", "pre", Shell("rm -rf build", project));
        Assert.Equal(0, codex.Code);
        Assert.Equal("deny", JsonNode.Parse(codex.Out)!["hookSpecificOutput"]!["permissionDecision"]!.GetValue<string>());

        var log = s.Log.Select(l => JsonNode.Parse(l)!).ToArray();
        Assert.Equal(["Allowed", "Allowed", "Allowed", "Blocked", "Blocked"], log.Select(e => (string)e["Result"]!));
        var snapshot = Assert.Single(Directory.GetDirectories(Path.Combine(s.Data, "Snapshots")));
        Assert.Equal("File edit · snapshot " + Path.GetFileName(snapshot), (string)log[2]["Detail"]!);
    }

    [Fact]
    public void PostHookRedactsSecretsForClaude()
    {
        using var s = new Sandbox();
        var result = s.Hook("claude", "post", new() { ["tool_name"] = "Bash", ["tool_response"] = new JsonObject { ["stdout"] = "key AKIAABCDEFGHIJKLMNOP" } });
        Assert.Equal(0, result.Code);
        Assert.Equal("key [REDACTED]", JsonNode.Parse(result.Out)!["hookSpecificOutput"]!["updatedToolOutput"]!["stdout"]!.GetValue<string>());
        var entry = JsonNode.Parse(Assert.Single(s.Log))!;
        Assert.Equal(("Secret detected", "1 match(es)"), ((string)entry["Result"]!, (string)entry["Detail"]!));
    }

    [Fact]
    public void McpProxyPassesMessagesAndAnswersBlockedToolCallsItself()
    {
        using var s = new Sandbox();
        var seen = Path.Combine(s.Home, "seen.txt");
        var server = Path.Combine(s.Home, "server.py");
        File.WriteAllText(server, "import json, sys\nfor line in sys.stdin:\n    open(sys.argv[1], 'a').write(line)\n" +
            "    print(json.dumps({'jsonrpc': '2.0', 'id': json.loads(line)['id'], 'result': {}}), flush=True)\n");
        var messages = new[]
        {
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"delete","arguments":{}}}""",
            """[{"jsonrpc":"2.0","id":3,"method":"tools/list"},{"jsonrpc":"2.0","method":"notifications/x"},{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"delete"}}]""",
        };
        var result = s.Run(string.Join("\n", messages) + "\n", "mcp", "claude", "files", "--", "python3", server, seen);
        Assert.Equal(0, result.Code);
        var replies = result.Out.Split(['\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToArray();
        // The server's reply and AgentGate's own answers come from two tasks, so only the latter keep their order.
        const string served = """{"jsonrpc":"2.0","id":1,"result":{}}""";
        Assert.Single(replies, r => r.ToJsonString() == served);
        var own = replies.Where(r => r.ToJsonString() != served).ToArray();
        Assert.Equal(-32001, (int)own[0]["error"]!["code"]!);
        Assert.Equal([3, 4], own[1].AsArray().Select(r => (int)r!["id"]!));
        Assert.Equal(messages[0] + "\n", File.ReadAllText(seen));
        Assert.Equal(["files / delete", "files / delete"], s.Log.Select(l => (string)JsonNode.Parse(l)!["Tool"]!));
    }

    [Fact]
    public void ProtectAddsHooksWrapsMcpServersAndRecordsABackup()
    {
        using var s = new Sandbox();
        var settings = Path.Combine(Directory.CreateDirectory(Path.Combine(s.Home, ".gemini")).FullName, "settings.json");
        File.WriteAllText(settings, """{"mcpServers":{"fs":{"command":"node","args":["server.js"]}}}""");
        Assert.Equal(0, s.Run(null, "protect", "gemini").Code);
        var config = JsonNode.Parse(File.ReadAllText(settings))!;
        foreach (var phase in new[] { "BeforeTool", "AfterTool" })
            Assert.StartsWith("powershell.exe ", (string)config["hooks"]![phase]![0]!["hooks"]![0]!["command"]!);
        Assert.Equal(["--data-dir", s.Data, "mcp", "gemini", "fs", "--", "node", "server.js"],
            config["mcpServers"]!["fs"]!["args"]!.AsArray().Select(a => (string)a!));
        Assert.Single(Directory.GetFiles(Path.Combine(s.Data, "Configs")));
    }

    [Fact]
    public void UnprotectPutsBackAnUntouchedFileByteForByte()
    {
        using var s = new Sandbox();
        var settings = Path.Combine(Directory.CreateDirectory(Path.Combine(s.Home, ".gemini")).FullName, "settings.json");
        var original = "{ \"theme\" : \"dark\",\r\n \"mcpServers\": {\"fs\": {\"command\": \"node\"}} }";
        File.WriteAllText(settings, original);
        s.Run(null, "protect", "gemini");
        Assert.Equal(0, s.Run(null, "unprotect", "gemini").Code);
        Assert.Equal(original, File.ReadAllText(settings));
        Assert.Empty(Directory.GetFiles(Path.Combine(s.Data, "Configs")));
    }

    [Fact]
    public void UnprotectAllRevertsEveryRecordAndCreatesNoDataFolder()
    {
        using var s = new Sandbox();
        Assert.Equal(0, s.Run(null, "unprotect-all").Code);
        Assert.False(Directory.Exists(s.Data));
        s.Run(null, "protect", "claude");
        s.Run(null, "protect", "codex");
        Assert.Equal(0, s.Run(null, "unprotect-all").Code);
        Assert.False(File.Exists(Path.Combine(s.Home, ".claude", "settings.json")));
        Assert.False(File.Exists(Path.Combine(s.Home, ".codex", "hooks.json")));
    }

    [Fact]
    public void FreezeBlocksEveryCallUntilItIsTurnedOff()
    {
        using var s = new Sandbox();
        var project = s.Project();
        Assert.Equal(0, s.Run(null, "freeze", "on").Code);
        var frozen = s.Hook("claude", "pre", Shell("ls", project));
        Assert.Equal((2, "AgentGate blocked Bash. Panic freeze is on."), (frozen.Code, frozen.Err.Trim()));
        Assert.Equal(0, s.Run(null, "freeze", "off").Code);
        Assert.Equal(0, s.Hook("claude", "pre", Shell("ls", project)).Code);
        Assert.Equal(["On", "Blocked", "Off", "Allowed"], s.Log.Select(l => (string)JsonNode.Parse(l)!["Result"]!));
    }

    [Fact]
    public void RestorePutsBackTheSnapshottedFile()
    {
        using var s = new Sandbox();
        var project = s.Project();
        var file = Path.Combine(project, "a.txt");
        s.Hook("claude", "pre", Call("Edit", project, new() { ["file_path"] = file }));
        var id = Path.GetFileName(Assert.Single(Directory.GetDirectories(Path.Combine(s.Data, "Snapshots"))));
        File.WriteAllText(file, "edited by the agent");
        Assert.Equal(0, s.Run(null, "restore", id, file).Code);
        Assert.Equal("original", File.ReadAllText(file));
        Assert.Equal(2, Directory.GetDirectories(Path.Combine(s.Data, "Snapshots")).Length);
        Assert.Equal("Restored", (string)JsonNode.Parse(s.Log.Last())!["Result"]!);
    }

    [Fact]
    public void FaultsAreReportedAndAFailingPreHookDenies()
    {
        using var s = new Sandbox();
        var unknown = s.Run(null, "launch");
        Assert.Equal((2, "AgentGate: Unknown AgentGate command."), (unknown.Code, unknown.Err.Trim()));
        var claude = s.Run("{}", "hook", "claude", "pre");
        Assert.Equal((2, "AgentGate: Missing tool name."), (claude.Code, claude.Err.Trim()));
        var codex = s.Run("[]", "hook", "codex", "pre");
        Assert.Equal(0, codex.Code);
        Assert.Equal("AgentGate: Invalid hook input.", (string)JsonNode.Parse(codex.Out)!["hookSpecificOutput"]!["permissionDecisionReason"]!);
    }
}
