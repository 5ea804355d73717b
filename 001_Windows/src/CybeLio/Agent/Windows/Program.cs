using System.Drawing.Imaging;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace CybeLio.Agent.Windows;

/// <summary>
/// Request to fetch pending signals addressed to this device within a tenant; MaxMessages caps how
/// many records one pull returns.
/// </summary>
internal sealed record PullSignalsRequest(Guid TenantId, Guid DeviceId, int MaxMessages);
/// <summary>
/// ConsumedUtc is null while the signal is still pending.
/// </summary>
internal sealed record SignalResponse(
    Guid SignalId,
    Guid SessionId,
    Guid TenantId,
    Guid SenderDeviceId,
    Guid RecipientDeviceId,
    string Type,
    string Payload,
    DateTime CreatedUtc,
    DateTime? ConsumedUtc);

internal sealed record ControlHelloPayload(string AgentVersion, string MachineName, DateTime Utc);
internal sealed record ControlHelloAckPayload(string AgentVersion, DateTime Utc);
internal sealed record TransportCandidate(string CandidateId, string Kind, string Protocol, string Address, int Port, int Priority);
/// <summary>
/// CertificateSha256 carries the certificate fingerprint for the offered candidates.
/// </summary>
internal sealed record TransportOfferPayload(
    string ProtocolVersion,
    string PreferredTransport,
    string[] SupportedTransports,
    TransportCandidate[] Candidates,
    string SessionToken,
    DateTime Utc,
    string CertificateSha256);
