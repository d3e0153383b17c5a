using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace AgentGate.Tests;

/// <summary>
/// A new user for one test: a fresh HOME and data folder, and AgentGate.exe run as the program
/// starts it (under mono where it is not Windows).
/// </summary>
sealed class Sandbox : IDisposable
{
    internal readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agentgate-" + Guid.NewGuid().ToString("N"))).FullName;
    internal string Data => Path.Combine(Home, "data");
    internal readonly Dictionary<string, string> Variables = new();

    internal static string Repo
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "license_server.py"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    internal (int Code, string Out, string Err) Run(string? input, params string[] args) => Start(input, ["--data-dir", Data, .. args]);

    internal (int Code, string Out, string Err) Start(string? input, params string[] args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "AgentGate.exe");
        var windows = Path.DirectorySeparatorChar == '\\';
        var start = new ProcessStartInfo(windows ? exe : "mono",
            string.Join(" ", (windows ? args : [exe, .. args]).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = Home,
        };
        start.EnvironmentVariables["HOME"] = Home;
        foreach (var pair in Variables) start.EnvironmentVariables[pair.Key] = pair.Value;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (input != null) process.StandardInput.Write(input);
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(60000), "AgentGate did not exit.");
        return (process.ExitCode, output.Result, error.Result);
    }

    internal (int Code, string Out, string Err) Hook(string agent, string phase, JsonObject input) =>
        Run(input.ToJsonString(), "hook", agent, phase);

    /// <summary>
    /// A git project under HOME holding a.txt.
    /// </summary>
    internal string Project()
    {
        var project = Directory.CreateDirectory(Path.Combine(Home, "project", ".git")).Parent!.FullName;
        File.WriteAllText(Path.Combine(project, "a.txt"), "original");
        return project;
    }

    internal string[] Log => File.Exists(Path.Combine(Data, "activity.jsonl")) ? File.ReadAllLines(Path.Combine(Data, "activity.jsonl")) : [];

    public void Dispose() => Directory.Delete(Home, true);
}
