namespace CybeLio.Agent.Windows;

/// <summary>
/// The agent's identity as saved by AgentStateStore.
/// </summary>
internal sealed record AgentState(Guid DeviceId, Guid InstallationId, Guid TenantId);
