/*
 * Installs and removes AgentGate's entries in coding agents' JSON configuration files, and can put
 * the files back as they were. Apply takes the store's "configuration" lock and reads the file. If
 * the file is unchanged since the last apply, it restores the recorded original bytes; otherwise
 * Change edits the parsed JSON. Change adds or removes pre/post tool hook commands and rewraps
 * stdio MCP server commands behind the AgentGate binary. Each managed file has a ConfigBackup
 * record in the store's Configs folder, and that record's existence is what Managed reports.
 * RemoveAll replays removal for every record.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentGate;
sealed class ConfigManager(Store store, string exe, string? dataOverride = null)
{
    /// <summary>
    /// The record name is the SHA-256 hex of the uppercased full path, so different casings of one
    /// path share a single record.
    /// </summary>
    string BackupPath(string path)=>Path.Combine(store.Root,"Configs",Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))+".json");
    static string Hash(byte[] b)=>Convert.ToHexString(SHA256.HashData(b));
    static byte[]? Bytes(string file)=>File.Exists(file)?File.ReadAllBytes(file):null;
    /// <summary>
    /// A missing file (null bytes) decodes to an empty object, so adding entries creates the file;
    /// a root that is not an object throws.
    /// </summary>
    static JsonObject Decode(byte[]? bytes)
    {
        if(bytes is null)return new();
        using var m=new MemoryStream(bytes);using var r=new StreamReader(m,new UTF8Encoding(false));
        return JsonNode.Parse(r.ReadToEnd())as JsonObject??throw new InvalidDataException("Expected a JSON configuration object.");
    }
    /// <summary>
    /// Creates the child object when the key is absent; an existing non-object value throws instead
    /// of being overwritten.
    /// </summary>
    static JsonObject Object(JsonObject parent,string key)
    {
        if(!parent.ContainsKey(key))parent[key]=new JsonObject();
        return parent[key]as JsonObject??throw new InvalidDataException($"Expected an object at {key}.");
    }
    /// <summary>
    /// Each argument is single-quoted for PowerShell with embedded quotes doubled, so O'Neil
    /// becomes 'O''Neil'. The script is encoded as UTF-16LE base64, as -EncodedCommand expects.
    /// Change finds installed hooks by comparing this exact string, so altering its format leaves
    /// earlier entries unrecognised for removal.
    /// </summary>
    internal static string Command(string exe,string? data,string agent,string phase)
    {
        static string Quote(string e)=>"'"+e.Replace("'","''")+"'";
        var parts=new List<string>{exe};if(data!=null)parts.AddRange(["--data-dir",data]);
        parts.AddRange(["hook",agent,phase]);
        var script="& "+string.Join(" ",parts.Select(Quote))+" | Out-Host; exit $LASTEXITCODE";
        return "powershell.exe -NoLogo -NoProfile -NonInteractive -OutputFormat Text -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
    }
    /// <summary>
    /// With no data folder, agent gemini and server fs, this gives ["mcp","gemini","fs","--"]; the
    /// original command follows the "--".
    /// </summary>
    static string[] Prefix(string? data,string agent,string name)
    {
        var list=new List<string>();if(data!=null)list.AddRange(["--data-dir",data]);
        list.AddRange(["mcp",agent,name,"--"]);return list.ToArray();
    }
    /// <summary>
    /// Mutates config in place and reports whether it differs from a deep clone taken first.
    /// Removal touches only entries that match exactly, then drops emptied groups, event lists and
    /// the hooks object.
    /// </summary>
    static bool Change(JsonObject config,AgentConfig agent,string binary,string? data,bool add)
    {
        var before=config.DeepClone();
        // On removal the hooks object is only visited if present, so Object never creates one.
        if(agent.Hooks&&(add||config.ContainsKey("hooks")))
        {
            var hooks=Object(config,"hooks");
            foreach(var phase in new[]{"pre","post"})
            {
                var eventName=agent.Id=="gemini"?(phase=="pre"?"BeforeTool":"AfterTool"):(phase=="pre"?"PreToolUse":"PostToolUse");
                var command=Command(binary,data,agent.Id,phase);
                if(!hooks.ContainsKey(eventName)){if(!add)continue;hooks[eventName]=new JsonArray();}
                var groups=hooks[eventName]as JsonArray??throw new InvalidDataException("Invalid "+eventName+" hook list.");
                var installed=false;
                // Iterates snapshots because entries are removed from the live arrays inside the
                // loops.
                foreach(var groupNode in groups.ToArray())
                {
                    if(groupNode?["hooks"]is not JsonArray inner)continue;
                    var removed=false;
                    foreach(var item in inner.ToArray())if(Firewall.Field(item,"command")==command){installed=true;if(!add){inner.Remove(item);removed=true;}}
                    // A group is dropped only when this pass emptied it; groups that were already
                    // empty are kept.
                    if(removed&&inner.Count==0)groups.Remove(groupNode);
                }
                if(add&&!installed)
                {
                    JsonObject handler=new(){["type"]="command",["command"]=command,["timeout"]=agent.Id=="gemini"?150000:150};
                    if(agent.Id=="gemini"){handler["name"]="agentgate-"+phase;handler["description"]="AgentGate for Windows";}
                    groups.Add(new JsonObject{["matcher"]=".*",["hooks"]=new JsonArray(handler)});
                }
                if(!add&&groups.Count==0)hooks.Remove(eventName);
            }
            if(!add&&hooks.Count==0)config.Remove("hooks");
        }
        if(agent.Mcp&&config["mcpServers"]is JsonObject servers)
        {
            foreach(var pair in servers)
            {
                if(pair.Value is not JsonObject server||Firewall.Field(server,"command")is not{Length:>0}original)continue;
                var args=server["args"]as JsonArray;
                // Every argument must be a JSON string or the whole operation fails; a missing
                // args key counts as an empty list.
                if(server.ContainsKey("args")&&(args is null||args.Any(x=>x is not JsonValue v||!v.TryGetValue<string>(out _))))
                    throw new InvalidDataException("Unsupported argument list for "+pair.Key+".");
                List<string> argv=args?.Select(x=>x!.GetValue<string>()).ToList()??[]; var prefix=Prefix(data,agent.Id,pair.Key);
                if(add)
                {
                    // A server already pointing at the binary is skipped, so adding twice does not
                    // wrap twice.
                    if(string.Equals(original,binary,StringComparison.OrdinalIgnoreCase))continue;
                    var ext=Path.GetExtension(original);
                    // Because && binds tighter than ||, .bat commands are always skipped, while
                    // .cmd commands are skipped unless named npm.cmd or npx.cmd.
                    if(ext.Equals(".bat",StringComparison.OrdinalIgnoreCase)||ext.Equals(".cmd",StringComparison.OrdinalIgnoreCase)
                       &&!new[]{"npm.cmd","npx.cmd"}.Contains(Path.GetFileName(original),StringComparer.OrdinalIgnoreCase))continue;
                    // For example, command npx with args ["-y","pkg"] becomes the binary with
                    // ["mcp","gemini","fs","--","npx","-y","pkg"].
                    argv.InsertRange(0,prefix.Append(original));server["command"]=binary;
                }
                else
                {
                    // Unwrapping requires the binary as command plus the exact prefix and at least
                    // one following argument; that argument becomes the command again.
                    if(!string.Equals(original,binary,StringComparison.OrdinalIgnoreCase)||argv.Count<=prefix.Length||!argv.Take(prefix.Length).SequenceEqual(prefix))continue;
                    server["command"]=argv[prefix.Length];argv.RemoveRange(0,prefix.Length+1);
                }
                server["args"]=new JsonArray(argv.Select(s=>JsonValue.Create(s)).ToArray());
            }
        }
        return !JsonNode.DeepEquals(before,config);
    }
    internal bool Managed(AgentConfig agent)=>File.Exists(BackupPath(agent.Path));
    internal void Apply(AgentConfig agent,bool add)
    {
        using var _=store.Lock("configuration");
        var path=Path.GetFullPath(agent.Path);Store.LocalPath(path);
        var current=Bytes(path);var backup=BackupPath(path);
        var saved=File.Exists(backup)?JsonSerializer.Deserialize<ConfigBackup>(File.ReadAllBytes(backup)):null;
        // The record must name this same path, ignoring case, or the operation throws.
        if(saved!=null&&!string.Equals(Path.GetFullPath(saved.Path),path,StringComparison.OrdinalIgnoreCase))throw new IOException("Configuration record mismatch.");
        // Removing from a file with no record does nothing.
        if(!add&&saved is null)return;
        byte[]?target;
        // The file still holds exactly what was last written, so the original bytes come back
        // unaltered; a null original leads to deleting the file below.
        if(!add&&current!=null&&Hash(current)==saved!.AppliedHash)target=saved.Original;
        else
        {
            var cfg=Decode(current);
            // The recorded binary and data folder are reused so the generated commands match the
            // installed ones. A removal that changes nothing still deletes the record. An add that
            // changes nothing neither writes the file nor creates a record.
            if(!Change(cfg,agent,saved?.Exe??exe,saved==null?dataOverride:saved.Data,add)) { if(!add)File.Delete(backup); return; }
            target=JsonSerializer.SerializeToUtf8Bytes(cfg,Store.Pretty);
            if(add)
            {
                var original=current;
                if(saved!=null&&current!=null)
                {
                    // On re-apply the first original is kept if the file is untouched since then;
                    // otherwise stripping our entries from the current file stands in for the
                    // original.
                    if(Hash(current)==saved.AppliedHash)original=saved.Original;
                    else{var latest=Decode(current);Change(latest,agent,saved.Exe,saved.Data,false);original=JsonSerializer.SerializeToUtf8Bytes(latest,Store.Pretty);}
                }
                Store.Atomic(backup,JsonSerializer.SerializeToUtf8Bytes(new ConfigBackup(path,original,Hash(target),saved?.Exe??exe,saved==null?dataOverride:saved.Data,agent)));
            }
        }
        // The file is read again and must match the first read byte for byte; both absent also
        // passes.
        var verify=Bytes(path);if((current!=null||verify!=null)&&(verify==null||current==null||!current.AsSpan().SequenceEqual(verify)))
            throw new IOException("The configuration changed during this operation. Retry.");
        if(target is null)File.Delete(path);else Store.Atomic(path,target);
        // The record is deleted only after the file has been restored.
        if(!add)File.Delete(backup);
    }
    internal void RemoveAll()
    {
        var dir=Path.Combine(store.Root,"Configs");if(!Directory.Exists(dir))return;
        foreach(var file in Directory.GetFiles(dir,"*.json"))
        {
            var b=JsonSerializer.Deserialize<ConfigBackup>(File.ReadAllBytes(file))!;
            // The recorded path overrides the agent's, so removal reaches the file that was
            // changed even if the home folder now differs.
            Apply(b.Agent with{Path=b.Path},false);
        }
    }
}

/// <summary>
/// An agent whose configuration file AgentGate can change: Hooks means the file takes AgentGate's
/// hook entries, Mcp that its "mcpServers" object lists stdio MCP servers to wrap.
/// </summary>
sealed record AgentConfig(string Id,string Name,string Path,bool Hooks,bool Mcp)
{
    /// <summary>
    /// Paths sit under home, defaulting to the user profile: claude and codex take hooks only,
    /// gemini takes hooks and MCP, and claude-desktop takes MCP only.
    /// </summary>
    internal static AgentConfig[] Discover(string? home)
    {
        home??=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string At(params string[] parts)=>System.IO.Path.Combine([home,..parts]);
        return[new("claude","Claude Code",At(".claude","settings.json"),true,false),
            new("codex","Codex CLI",At(".codex","hooks.json"),true,false),
            new("gemini","Gemini CLI",At(".gemini","settings.json"),true,true),
            new("claude-desktop","Claude Desktop",At("AppData","Roaming","Claude","claude_desktop_config.json"),false,true)];
    }
}
/// <summary>
/// What Apply records for a configuration it changed: the file's bytes before (null when it did
/// not exist), the hash of what it wrote, and the binary and data folder its entries name.
/// </summary>
sealed record ConfigBackup(string Path,byte[]? Original,string AppliedHash,string Exe,string? Data,AgentConfig Agent);
