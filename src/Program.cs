/*
 * Entry point and on-disk store for AgentGate. Main removes an optional leading --data-dir pair
 * and answers the license commands. It checks the license for protect and mcp, then either opens
 * the dashboard when no arguments remain or runs one console command against a Store. Store keeps
 * everything under one root: an append-only JSON-lines activity log, a freeze marker file, and
 * snapshot folders that each hold copied file bytes plus a snapshot.json record. Exclusive lock
 * files serialize access across processes, and a second Lock on the same name inside one process
 * waits and then fails rather than nesting.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentGate;

static class Program {
    [STAThread]
    static int Main(string[] args) {
        string? dataDir = null;
        // Set before parsing so a failure inside the --data-dir handling is still reported on the
        // console. It is recomputed once that pair is removed.
        var console = args.Length > 0;
        try {
            if (args.Length >= 2 && args[0] == "--data-dir") {
                dataDir = Path.GetFullPath(args[1]);
                args = args[2..];
            }
            console = args.Length > 0;
            // Returns before new Store runs, because the Store constructor would create the
            // missing data directory.
            if (args is ["unprotect-all"] && !Directory.Exists(dataDir ?? Store.DefaultRoot)) return 0;
            if (console) {
                // UTF-8 without a byte order mark, so hook JSON written to stdout starts with no
                // stray bytes.
                Console.InputEncoding = new UTF8Encoding(false);
                Console.OutputEncoding = new UTF8Encoding(false);
            }
            if (args is ["license", "status"]) {
                Console.WriteLine(WindowsLicense.Current().Label);
                return 0;
            }
            if (args is ["license", "activate"]) {
                WindowsLicense.Activate(Console.ReadLine() ?? "").GetAwaiter().GetResult();
                Console.WriteLine(WindowsLicense.Current().Label);
                return 0;
            }
            // Only protect with an agent and every mcp invocation need an allowed license. Hooks,
            // unprotect, freeze and restore run without the check.
            if (args is ["protect", _] || args.FirstOrDefault() == "mcp") {
                var state = WindowsLicense.Refresh(false).GetAwaiter().GetResult();
                if (!state.Allowed) throw new InvalidOperationException(state.Label + ". Open AgentGate to activate your license.");
            }
            var store = new Store(dataDir);
            if (args.Length == 0) {
                ApplicationConfiguration.Initialize();
                Application.Run(new Dashboard(store, dataDir));
                return 0;
            }
            // Matches on command and argument count together. Anything unmatched, such as restore
            // with two arguments, falls through to the ArgumentException.
            switch ((args[0], args.Length)) {
                case ("hook", 3) when args[1] is "claude" or "codex" or "gemini":
                    // A JSON array or scalar on stdin is rejected here rather than passed to
                    // Firewall.Hook.
                    var input = JsonNode.Parse(Console.OpenStandardInput()) as JsonObject
                        ?? throw new IOException("Invalid hook input.");
                    return Firewall.Hook(store, args[1], args[2], input);
                // Expects mcp, two values, then "--", then the command: for "mcp a b -- node
                // x.js", args[4] is "node" and args[5..] is ["x.js"].
                case ("mcp", >= 5) when args[3] == "--":
                    return Mcp.Run(store, args[1], args[2], args[4], args[5..]).GetAwaiter().GetResult();
                case ("unprotect-all", 1):
                    new ConfigManager(store, Environment.ProcessPath, dataDir).RemoveAll();
                    return 0;
                case ("protect" or "unprotect", 2):
                    // Single throws when no discovered agent, or more than one, has this id. That
                    // exception ends as exit code 2.
                    var agent = AgentConfig.Discover(null).Single(a => a.Id == args[1]);
                    new ConfigManager(store, Environment.ProcessPath, dataDir).Apply(agent, args[0] == "protect");
                    return 0;
                case ("freeze", 2) when args[1] is "on" or "off":
                    store.Freeze(args[1] == "on"); return 0;
                case ("restore", 3):
                    var snapshot = store.Snapshots().Single(s => s.Id == args[1]);
                    var target = Path.GetFullPath(args[2]);
                    // The target is made full before comparing, and the comparison ignores case,
                    // so a relative or differently cased path matches the recorded one.
                    var file = snapshot.Files.Single(f => string.Equals(f.Target, target, StringComparison.OrdinalIgnoreCase));
                    store.Restore(snapshot, file);
                    return 0;
            }
            throw new ArgumentException("Unknown AgentGate command.");
        } catch (Exception e) {
            // The message is masked before it is shown anywhere.
            string safe = "AgentGate: " + Shield.Mask(e.Message);
            // A failing pre hook still answers with a deny decision instead of an error exit.
            // Other hook phases fall through to the error output below.
            if (args is ["hook", _, "pre"]) return Firewall.Deny(args[1], safe);
            if (console) Console.Error.WriteLine(safe);
            else MessageBox.Show(safe, "AgentGate");
            return 2;
        }
    }
}

sealed record Event(DateTimeOffset Time, string Agent, string Tool, string Result, string Detail);
/// <summary>
/// Copy is null when the target did not exist at capture time, so restoring it deletes the file.
/// </summary>
sealed record SavedFile(string Target, string? Copy);
sealed record Snapshot(string Id, DateTimeOffset Time, string Agent, string Project, List<SavedFile> Files);

sealed class Store {
    internal string Root { get; }
    internal string Audit => Path.Combine(Root, "activity.jsonl");

    internal static string DefaultRoot => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Syvalix Software", "AgentGate", "Data");
    internal Store(string? root = null) {
        Root = Path.GetFullPath(root ?? DefaultRoot);
        Directory.CreateDirectory(Root);
    }

    /// <summary>
    /// The filter runs with tries 0 through 149, giving 150 retries 40 ms apart (about 6 s) before
    /// the IOException escapes. Disposing the returned stream releases the lock, and the lock file
    /// itself is left in place.
    /// </summary>
    internal IDisposable Lock(string name) {
        string path = Path.Combine(Root, name + ".lock");
        for (int tries = 0; ; ) {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (tries++ < 150) { Thread.Sleep(40); }
        }
    }

    /// <summary>
    /// Writes to a unique sibling temp file, then replaces or moves it into place, so readers see
    /// the whole old or the whole new content. After success the temp name no longer exists, and
    /// deleting a missing file does not throw.
    /// </summary>
    internal static void Atomic(string path, byte[] data) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllBytes(tmp, data);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        } finally { File.Delete(tmp); }
    }

    internal void Log(string agent, string tool, string result, string detail) {
        using var _ = Lock("audit");
        // Tool and detail are masked, while agent and result are stored as given.
        var value = new Event(DateTimeOffset.Now, agent, Shield.Mask(tool), result, Shield.Mask(detail));
        File.AppendAllText(Audit, JsonSerializer.Serialize(value) + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// Presence of the marker file is the whole state, and it is read without taking the lock.
    /// </summary>
    internal bool Frozen => File.Exists(Path.Combine(Root, "freeze"));
    internal void Freeze(bool enabled) {
        using var _ = Lock("freeze");
        string path = Path.Combine(Root, "freeze");
        if (enabled) Atomic(path, []);
        else File.Delete(path);
        Log("AgentGate", "Panic freeze", enabled ? "On" : "Off", "");
    }

    internal IEnumerable<Event> Recent() {
        if (!File.Exists(Audit)) return [];
        using var _ = Lock("audit");
        // ToArray runs inside the lock so the file is fully read before it is released. The result
        // is the newest 150 events, newest first.
        return File.ReadLines(Audit).TakeLast(150).Reverse()
            .Select(s => JsonSerializer.Deserialize<Event>(s)!).ToArray();
    }

    /// <summary>
    /// For C:\repo\src\a with C:\repo\.git present, the result is C:\repo. A .git file counts as
    /// well as a folder, and when none is found the full cwd is returned.
    /// </summary>
    internal static string Project(string cwd) {
        var start = new DirectoryInfo(Path.GetFullPath(cwd));
        for (var d = start; d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, ".git")) || File.Exists(Path.Combine(d.FullName, ".git")))
                return d.FullName;
        return start.FullName;
    }

    internal static bool Within(string path, string root) {
        string full = Path.GetFullPath(path), baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Appending the separator keeps C:\Data2 from counting as inside C:\Data. The root itself
        // is not within itself.
        return full.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    internal static void LocalPath(string path) {
        // Rejects relative and UNC paths, and any colon past the drive letter, which would name an
        // alternate data stream.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\") || path.IndexOf(':', 2) >= 0)
            throw new IOException("Only local drive paths are supported.");
        // Skips "C:\" and checks each component for a trailing dot or space, invalid characters,
        // or a reserved device name such as CON or com1.txt.
        foreach (string part in path[3..].Split('\\', '/')) {
            if (part.EndsWith('.') || part.EndsWith(' ') || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || System.Text.RegularExpressions.Regex.IsMatch(
                    part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                throw new IOException("Unsupported Windows file name.");
        }
        // Walks from the path up to the drive root. Missing parts are ignored so a file that does
        // not exist yet can still be checked.
        for (string? current = path; current != null; current = Path.GetDirectoryName(current)) {
            try {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("A file path uses a link or junction.");
            } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }

    internal Snapshot Capture(string agent, string project, IEnumerable<string> paths) {
        using var _ = Lock("snapshots");
        // Duplicates that differ only in case collapse to one entry before the 1 to 128 count
        // check.
        var distinct = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (distinct.Length is < 1 or > 128) throw new IOException("Snapshot requires 1–128 named files.");
        string id = Guid.NewGuid().ToString("N"), dir = Path.Combine(Root, "Snapshots", id);
        Directory.CreateDirectory(dir);
        var saved = new List<SavedFile>();
        long total = 0;
        try {
            foreach (string path in distinct) {
                LocalPath(path);
                if (Within(path, Root) || Directory.Exists(path)) throw new IOException("This path cannot be snapshotted.");
                string? copy = null;
                try {
                    using var read = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The 64 MiB cap applies to the running total of all files, not to each file.
                    if ((total += read.Length) > 64L * 1024 * 1024) throw new IOException("This edit exceeds the 64 MiB snapshot limit.");
                    // Numbered by position in saved, so a missing earlier file leaves a gap: if
                    // the second path is missing, the third becomes 2.bin.
                    copy = saved.Count + ".bin";
                    using (var write = File.Create(Path.Combine(dir, copy))) read.CopyTo(write);
                } catch (FileNotFoundException) when (copy == null) { }
                catch (DirectoryNotFoundException) when (copy == null) { }
                saved.Add(new SavedFile(path, copy));
            }
            var snapshot = new Snapshot(id, DateTimeOffset.Now, agent, project, saved);
            // The record is written last, so a folder without snapshot.json is skipped by
            // ReadSnapshots.
            Atomic(Path.Combine(dir, "snapshot.json"), JsonSerializer.SerializeToUtf8Bytes(snapshot));
            // Keeps the 49 newest other snapshots plus the new one. Only folders whose id parses
            // as a GUID are deleted.
            foreach (var stale in ReadSnapshots().Where(s => s.Id != id).Skip(49))
                if (Guid.TryParseExact(stale.Id, "N", out var _)) Directory.Delete(Path.Combine(Root, "Snapshots", stale.Id), true);
            return snapshot;
        } catch { Directory.Delete(dir, true); throw; }
    }

    internal IEnumerable<Snapshot> Snapshots() {
        using var _ = Lock("snapshots");
        return ReadSnapshots().ToArray();
    }

    // Requires the snapshot lock.
    private IEnumerable<Snapshot> ReadSnapshots() {
        string dir = Path.Combine(Root, "Snapshots");
        if (!Directory.Exists(dir)) return [];
        // Newest first, by recorded time.
        return Directory.EnumerateDirectories(dir).Select(p => Path.Combine(p, "snapshot.json")).Where(File.Exists)
            .Select(p => JsonSerializer.Deserialize<Snapshot>(File.ReadAllBytes(p))!).OrderByDescending(s => s.Time).ToArray();
    }

    internal void Restore(Snapshot snapshot, SavedFile file) {
        LocalPath(file.Target);
        // The record comes from disk, so Copy must be a bare file name that cannot reach outside
        // its snapshot folder.
        if (!Guid.TryParseExact(snapshot.Id, "N", out _) || (file.Copy != null && Path.GetFileName(file.Copy) != file.Copy))
            throw new IOException("Invalid snapshot record.");
        // The bytes are read before Capture because Capture's pruning may delete this very
        // snapshot folder.
        byte[]? data = file.Copy == null ? null : File.ReadAllBytes(Path.Combine(Root, "Snapshots", snapshot.Id, file.Copy));
        // The current state is saved first, so the restore itself can be undone.
        Capture("Before restore", snapshot.Project, [file.Target]);
        if (data != null) Atomic(file.Target, data); else File.Delete(file.Target);
        Log("AgentGate", "Restore file", "Restored", Path.GetFileName(file.Target));
    }

    internal static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };
}
