/*
 * Reads agent configuration from appsettings.json next to the executable. If the file is missing
 * or deserializes to null, the built-in defaults below are used, and the init-only properties stay
 * fixed after loading.
 */
using System.Text.Json;

namespace CybeLio.Agent.Windows;

internal sealed class AgentSettings
{
    public string ApiBaseUrl { get; init; } = "https://localhost:7248";
    public int HeartbeatSeconds { get; init; } = 60;
    public int RendezvousPollingSeconds { get; init; } = 2;
    public int ChannelKeepAliveSeconds { get; init; } = 15;
    public int ControlHelloRetrySeconds { get; init; } = 10;
    public int TransportOfferRetrySeconds { get; init; } = 10;
    public int DirectConnectTimeoutSeconds { get; init; } = 4;
    public int DirectKeepAliveSeconds { get; init; } = 10;
    public int TransportCandidatePort { get; init; }
    public string? ProvisioningCode { get; init; }

    public static AgentSettings Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(path)) return new AgentSettings();
        var json = File.ReadAllText(path);
        // Property names match without regard to case. Any key absent from the JSON keeps its
        // initializer value, so a partial file only overrides the settings it lists.
        return JsonSerializer.Deserialize<AgentSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new AgentSettings();
    }
}
