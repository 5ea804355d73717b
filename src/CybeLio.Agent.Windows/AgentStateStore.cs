/*
 * Stores AgentState as indented JSON under the user's local application data folder, one file per
 * instance name. Load returns null when no file exists yet, and Save replaces the whole file.
 */
using System.Text.Json;

namespace CybeLio.Agent.Windows;

internal sealed class AgentStateStore
{
    private readonly string file;
    public AgentStateStore(string name)
    {
        var hostDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeLio", "Agent");
        Directory.CreateDirectory(hostDir);
        // Any casing of "default" maps to state.json. Other names keep only letters, digits, '-'
        // and '_', so "lab 1!" becomes state-lab1.json.
        file = Path.Combine(hostDir, name.Equals("default", StringComparison.OrdinalIgnoreCase) ? "state.json" : $"state-{Sanitize(name)}.json");
    }

    public AgentState? Load() => File.Exists(file) ? JsonSerializer.Deserialize<AgentState>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) : null;
    public void Save(AgentState state)
    {
        // Save writes a temporary file first and then moves it over the target, so a failed write
        // never leaves a half-written state file.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, file, true);
    }
    private static string Sanitize(string name) => new(name.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
}
