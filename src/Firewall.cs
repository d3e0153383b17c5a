/*
 * Classifies an agent's tool call and decides whether it may run. For the pre phase, Hook has
 * Assess build an Assessment with the files touched, a masked preview and whether review is
 * needed. Decide then applies the license check, the panic freeze and the approval callback,
 * snapshots allowed edits and logs the outcome. Deny reports a refusal in each agent's format. For
 * the post phase, the output is scrubbed and detections are logged.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AgentGate;

internal static class Firewall
{
    /// <summary>
    /// Yields a value only when n is an object whose key holds a JSON string; a number, an object
    /// or a missing key gives null.
    /// </summary>
    internal static string? Field(JsonNode? n, string key) => n is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string Resolve(string path, string cwd)
    {
        // Reject ambiguous drive-relative and root-relative paths; analyze exactly
        // the file requested by the agent.
        if (string.IsNullOrWhiteSpace(path) ||
            Path.IsPathRooted(path) && !Path.IsPathFullyQualified(path))
            throw new IOException("The tool did not provide an unambiguous file path.");
        // A relative path is joined to cwd, e.g. src\a.cs with cwd C:\proj becomes
        // C:\proj\src\a.cs.
        var resolved = Path.GetFullPath(path, cwd);
        // Throws unless the resolved path passes the local path checks.
        Store.LocalPath(resolved);
        return resolved;
    }

    internal static Assessment Assess(Store store, string tool, JsonNode? input, string cwd)
    {
        if (!Path.IsPathFullyQualified(cwd)) throw new IOException("The hook needs an absolute working directory.");
        var project = Store.Project(cwd);
        var files = new List<string>();
        var lower = tool.ToLowerInvariant();
        var path = Field(input, "file_path") ?? Field(input, "absolute_path") ?? Field(input, "path") ?? Field(input, "notebook_path");
        var command = Field(input, "command") ?? Field(input, "cmd") ?? "";
        string reason = "Review this tool call", preview = input?.ToJsonString() ?? "";
        // Forward-looking gate: an unrecognized tool still goes through review.
        bool review = true;
        if (lower == "apply_patch")
        {
            var patchText = Field(input, "patch") ?? Field(input, "input") ?? (input is JsonValue ? input.ToString() : command);
            // Each header names one file, so an Update File followed by Move to adds both the
            // source and the destination.
            foreach (Match m in Regex.Matches(patchText, @"(?m)^\*\*\* (?:Add File: |Update File: |Delete File: |Move to: )([^\r\n]+)"))
                files.Add(Resolve(m.Groups[1].Value, cwd));
            if (files.Count == 0) throw new IOException("The patch did not identify its files.");
        }
        else if (lower is "edit" or "multiedit" or "write" or "notebookedit" or "write_file" or "replace")
        {
            files.Add(Resolve(path ?? "", cwd));
        }
        if (files.Count > 0)
        {
            // A file under the store root ends the assessment with an exception instead of asking
            // for approval.
            if (files.Any(p => Store.Within(p, store.Root))) throw new IOException("AgentGate's own data is protected.");
            preview = string.Join(Environment.NewLine, files);
            // One sensitive or out-of-project path makes the whole call reviewed.
            review = files.Any(p => Sensitive.IsMatch(p) || !Store.Within(p, project));
            reason = review ? "Sensitive file or edit outside the project" : "File edit";
        }
        else if (lower is "bash" or "powershell" or "exec_command" or "run_shell_command")
        {
            if (string.IsNullOrWhiteSpace(command)) throw new IOException("Missing shell command.");
            preview = command;
            // Only an exact whole-command match skips review: git status --short passes, while ls
            // -la or ls; del x is reviewed.
            review = !SafeShell.IsMatch(command.Trim());
            reason = review ? "Review shell command" : "Read-only shell command";
        }
        else if (lower is "read" or "read_file")
        {
            var resolved = Resolve(path ?? "", cwd);
            preview = resolved;
            // Reads of store data are reviewed, while edits to it are refused outright.
            review = Sensitive.IsMatch(resolved) || !Store.Within(resolved, project) || Store.Within(resolved, store.Root);
            reason = review ? "Sensitive read or file outside the project" : "Project file read";
        }
        return new(tool, reason, review, project, files, Shield.Mask(preview));
    }

    private static readonly Regex SafeShell = new(@"^(?:ls|dir|pwd|Get-Location|Get-ChildItem|git status(?: --short| --porcelain)?|git rev-parse --show-toplevel)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches whole path segments, e.g. C:\proj\.env.local or C:\proj\certs\server.key, but not
    /// C:\proj\.environment, because each name must end at a separator or the end of the path.
    /// </summary>
    private static readonly Regex Sensitive = new(@"(?:^|[\\/])(?:\.env(?:\.[^\\/]*)?|\.ssh|\.aws|\.codex|\.gemini|\.claude|\.git|\.gnupg|\.kube|\.azure|\.npmrc|\.git-credentials|\.config[\\/]gh|id_rsa|id_ed25519|credentials(?:\.json)?|secrets?\.json|[^\\/]+\.(?:pem|pfx|p12|key))(?:[\\/]|$)", RegexOptions.IgnoreCase);

    internal static bool Decide(Store store, string agent, Assessment check, Func<string, Assessment, bool> ask)
    {
        // The license is checked first, so an unlicensed state blocks without a prompt.
        var license = WindowsLicense.Refresh().GetAwaiter().GetResult();
        if (!license.Allowed)
        {
            store.Log(agent, check.Tool, "Blocked", license.Label);
            return false;
        }
        // The freeze is checked again after the prompt, so a freeze switched on while the user
        // decides still blocks. ask runs only for reviewed calls.
        var allowed = !store.Frozen && (!check.Review || ask(agent, check)) && !store.Frozen;
        var reason = store.Frozen ? "Panic freeze" : check.Reason;
        if (allowed && check.Files.Count > 0)
        {
            // Only allowed calls that name files are snapshotted, and the snapshot id is appended
            // to the logged reason.
            var snapshot = store.Capture(agent, check.Project, check.Files);
            reason += " · snapshot " + snapshot.Id;
        }
        store.Log(agent, check.Tool, allowed ? check.Review ? "Allow once" : "Allowed" : "Blocked", reason);
        return allowed;
    }

    internal static int Hook(Store store, string agent, string phase, JsonObject doc)
    {
        var tool = Field(doc, "tool_name") ?? throw new IOException("Missing tool name.");
        if (phase == "post")
        {
            var original = doc["tool_response"] ?? doc["tool_output"];
            var count = 0;
            // Only claude receives the scrubbed output; other agents get just the log entry.
            var scrubbed = Shield.Scrub(original, ref count);
            if (count > 0)
            {
                store.Log(agent, tool, "Secret detected", $"{count} match(es)");
                if (agent == "claude")
                    Console.Write(new JsonObject { ["hookSpecificOutput"] = new JsonObject { ["hookEventName"] = "PostToolUse", ["updatedToolOutput"] = scrubbed } }.ToJsonString());
            }
            return 0;
        }
        if (phase != "pre") throw new ArgumentException("Unknown hook phase.");
        // Exceptions from Assess, such as a protected path, propagate to the caller instead of
        // going through Deny.
        var check = Assess(store, tool, doc["tool_input"] ?? doc["tool_args"], Field(doc, "cwd") ?? Environment.CurrentDirectory);
        if (Decide(store, agent, check, Approval.Ask)) return 0;
        return Deny(agent, "AgentGate blocked " + tool + ". " + (store.Frozen ? "Panic freeze is on." : "Approval was declined, unavailable, or timed out."));
    }

    internal static int Deny(string agent, string reason)
    {
        // Codex gets a JSON deny decision on standard output with exit code 0. Every other agent
        // gets the masked reason on standard error and exit code 2.
        if (agent == "codex")
        {
            var output = new JsonObject { ["hookEventName"] = "PreToolUse", ["permissionDecision"] = "deny", ["permissionDecisionReason"] = Shield.Mask(reason) };
            Console.WriteLine(new JsonObject { ["hookSpecificOutput"] = output }.ToJsonString());
            return 0;
        }
        Console.Error.WriteLine(Shield.Mask(reason));
        return 2;
    }
}
