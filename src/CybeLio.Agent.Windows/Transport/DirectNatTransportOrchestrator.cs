/*
 * Defines immutable records for direct-transport messages: the transport answer, candidate
 * announcements, the client and server hellos of a direct connection, and sequenced frames. Each
 * record carries a UTC timestamp, and records compare by value.
 */
namespace CybeLio.Agent.Windows.Transport;

using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

internal sealed record TransportAnswerPayload(
    string ProtocolVersion,
    string SelectedTransport,
    string SelectedCandidateId,
    bool Accepted,
    string Reason,
    DateTime Utc);

internal sealed record TransportCandidatePayload(
    TransportCandidate Candidate,
    DateTime Utc);

internal sealed record DirectClientHello(
    string Protocol,
    Guid SessionId,
    Guid TenantId,
    Guid SourceDeviceId,
    Guid TargetDeviceId,
    string SessionToken,
    string AgentVersion,
    DateTime Utc);

internal sealed record DirectServerHello(
    string Protocol,
    Guid SessionId,
    bool Accepted,
    string Reason,
    DateTime Utc);

internal sealed record DirectFrame(
    string Type,
    long Sequence,
    DateTime Utc);
