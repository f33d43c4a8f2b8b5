// Stand-in for the WinUI App's launch, which can't open a window here: it does only the non-window part of
// App.OnLaunched (section store, skill library, then ApplyMcpPreference/TryStartMcp) and runs the MCP
// listener until stopped. MCP clients then call the tools over HTTP with the X-Dalrenor-Mcp-Token header.
// The token is kept in mcp.json under the development build's local app-data root (~/.local/share/Dalrenor-Dev here).
using Dalrenor.Core.Agent.Skills;
using Dalrenor.Core.Ui;
using Dalrenor.Mcp;

SectionExpandState.Store = new PreferencesSectionStore();
SkillLibrary.Current = SkillStore.ForUser();

var prefs = McpPreferences.LoadOrCreate();
if (!prefs.Enabled)
{
    Console.WriteLine("MCP is turned off in the preferences (" + McpPreferences.DefaultPath + ").");
    return;
}

var server = new McpServer("127.0.0.1", null, prefs.AuthToken);
server.Start();
Console.WriteLine("Dalrenor MCP listening on " + McpDefaults.Endpoint);
Console.WriteLine("X-Dalrenor-Mcp-Token: " + server.AuthToken);
Console.WriteLine("Press Ctrl+C to stop.");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
server.Stop();
