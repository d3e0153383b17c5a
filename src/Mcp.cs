/*
 * Runs an MCP server as a child process and relays newline-delimited JSON-RPC between this
 * process's standard streams and the child. The input task checks every tools/call in a line with
 * Firewall.Decide and forwards approved lines unchanged, recording their ids in pending. A blocked
 * line is answered with errors instead of being forwarded. The output task scrubs responses whose
 * ids are pending and writes every line back. Run waits for both tasks and the child, then returns
 * the child's exit code.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace AgentGate;

internal static class Mcp
{
    private static (string Command, string[] Arguments) NativeLaunch(string command, string[] args)
    {
        // For npm or npx, either bare or as .cmd, the first directory holding the .cmd file
        // decides the launch. Example: npx -y pkg with C:\nodejs\npx.cmd and
        // C:\nodejs\node_modules\npm\bin\npx-cli.js becomes C:\nodejs\node.exe running that script
        // with -y pkg. If that directory lacks the script, the command is left unchanged.
        var name = Path.GetFileNameWithoutExtension(command).ToLowerInvariant();
        var extension = Path.GetExtension(command).ToLowerInvariant();
        if (name is "npm" or "npx" && extension is "" or ".cmd")
        {
            var directory = Path.GetDirectoryName(command);
            // A command with a directory part searches only that directory; otherwise PATH entries
            // are tried in order, with surrounding quotes stripped.
            var paths = directory is { Length: > 0 } ? new[] { Path.GetFullPath(directory) } :
                (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in paths)
            {
                var directoryName = raw.Trim('"');
                if (!File.Exists(Path.Combine(directoryName, name + ".cmd")))
                    continue;
                var nativeCli = Path.Combine(directoryName, "node_modules", "npm", "bin", name + "-cli.js");
                if (!File.Exists(nativeCli))
                    break;
                var node = Path.Combine(directoryName, "node.exe");
                return (File.Exists(node) ? node : "node.exe", [nativeCli, .. args]);
            }
        }
        return (command, args);
    }

    public static async Task<int> Run(Store store, string agent, string server, string command, string[] args)
    {
        (command, args) = NativeLaunch(command, args);
        var start = new ProcessStartInfo(command)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            CreateNoWindow = true, StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false)
        };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var child = Process.Start(start) ?? throw new IOException("The MCP server could not start.");
        child.StandardInput.NewLine = "\n";
        child.StandardInput.AutoFlush = true;
        object outputLock = new();
        void WriteMessage(JsonNode message)
        {
            // Both the input task, for block errors, and the output task write here, so the lock
            // keeps their lines from interleaving.
            lock (outputLock)
            {
                Console.Out.WriteLine(message.ToJsonString());
                Console.Out.Flush();
            }
        }
        // Keys are the JSON text of a request id, so 1 and "1" are separate entries.
        var pending = new ConcurrentDictionary<string, string>();
        var input = Task.Run(async () =>
        {
            try
            {
                for (string? line; (line = await Console.In.ReadLineAsync()) != null;)
                {
                    var message = JsonNode.Parse(line) ?? throw new InvalidDataException("Empty MCP request.");
                    var tools = new List<(string Id, string Name)>();
                    var blocked = false;
                    foreach (var request in Messages(message))
                    {
                        if (Firewall.Field(request, "method") != "tools/call") continue;
                        var p = request["params"];
                        var name = Firewall.Field(p, "name") ?? throw new InvalidDataException("Missing MCP tool name.");
                        var check = new Assessment(server + " / " + name, "Review MCP tool call", true, Environment.CurrentDirectory,
                                [], Shield.Mask(p?["arguments"]?.ToJsonString() ?? "{}"));
                        // The first refusal stops checking the rest of a batch. Prompting goes
                        // through OnSta because this loop runs on a thread-pool thread.
                        if (!Firewall.Decide(store, agent, check, Approval.OnSta)) { blocked = true; break; }
                        if (request["id"] is { } id) tools.Add((id.ToJsonString(), name));
                    }
                    if (blocked)
                    {
                        var errors = new JsonArray();
                        // Every request in the blocked line that has an id and a method gets a
                        // -32001 error, including non-tool requests. A batch is answered with an
                        // array, and a line holding only notifications gets no reply.
                        foreach (var request in Messages(message).Where(x => x["id"] != null && x.ContainsKey("method")))
                            errors.Add(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]!.DeepClone(),
                                ["error"] = new JsonObject { ["code"] = -32001, ["message"] = "AgentGate blocked the MCP request." } });
                        if (errors.Count > 0) WriteMessage(message is JsonArray ? errors : errors[0]!);
                        continue;
                    }
                    // Ids are recorded before forwarding, so even a fast response can be matched.
                    foreach (var (id, name) in tools) pending[id] = name;
                    await child.StandardInput.WriteLineAsync(line);
                }
            }
            finally { child.StandardInput.Close(); }
        });
        var output = Task.Run(async () =>
        {
            for (string? line; (line = await child.StandardOutput.ReadLineAsync()) != null;)
            {
                var message = JsonNode.Parse(line) ?? throw new InvalidDataException("Empty MCP response.");
                foreach (var response in Messages(message))
                {
                    // Server requests and notifications pass through unscrubbed. Each pending id
                    // is scrubbed once, then removed.
                    if (response.ContainsKey("method")) continue;
                    var id = response["id"];
                    if (id == null || !pending.TryRemove(id.ToJsonString(), out var tool)) continue;
                    var redactions = 0;
                    foreach (var key in new[] { "result", "error" })
                        if (response.ContainsKey(key)) response[key] = Shield.Scrub(response[key], ref redactions);
                    if (redactions > 0) store.Log(agent, server + " / " + tool, "Secret redacted", $"{redactions} match(es)");
                }
                WriteMessage(message);
            }
        });
        var exit = child.WaitForExitAsync();
        try
        {
            // Awaiting the first finished task rethrows its exception. After input ends, the child
            // has five seconds to exit before WaitAsync throws and the finally kills its process
            // tree.
            var first = await Task.WhenAny(input, output, exit);
            await first;
            if (first == input) await exit.WaitAsync(TimeSpan.FromSeconds(5));
            else if (first == output && !child.HasExited) await exit.WaitAsync(TimeSpan.FromSeconds(5));
            await output;
            return child.ExitCode;
        }
        finally { if (!child.HasExited) child.Kill(true); }
    }

    internal static IEnumerable<JsonObject> Messages(JsonNode node)
    {
        // Accepts a single object or a non-empty array of objects; anything else, including an
        // empty batch, throws and ends the reading task.
        if (node is JsonObject o) return [o];
        if (node is JsonArray a && a.Count > 0 && a.All(v => v is JsonObject))
            return a.Cast<JsonObject>();
        throw new InvalidDataException("Invalid MCP message.");
    }
}
