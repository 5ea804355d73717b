/*
 * Defines positional records for session data: a session's devices, status and lifecycle times; a
 * channel's per-device join and last-seen times; and a request carrying a typed signal payload for
 * one device within a tenant.
 */
using System;
using System.Text.Json.Serialization;

namespace CybeLio.Agent.Windows;

/// <summary>
/// UnattendedAuthorized is the only optional parameter, defaulting to false when a constructor call
/// omits it.
/// </summary>
internal sealed record SessionResponse(
    Guid SessionId,
    Guid TenantId,
    Guid SourceDeviceId,
    Guid TargetDeviceId,
    string Status,
    DateTime CreatedUtc,
    DateTime ExpiresUtc,
    DateTime? AcceptedUtc,
    DateTime? RejectedUtc,
    DateTime? CancelledUtc,
    DateTime? ClosedUtc,
    bool UnattendedAuthorized = false);

internal sealed record ChannelResponse(
    Guid SessionChannelId,
    Guid SessionId,
    Guid TenantId,
    Guid SourceDeviceId,
    Guid TargetDeviceId,
    string Status,
    DateTime CreatedUtc,
    DateTime? SourceJoinedUtc,
    DateTime? TargetJoinedUtc,
    DateTime? ActivatedUtc,
    DateTime? SourceLastSeenUtc,
    DateTime? TargetLastSeenUtc,
    DateTime? ClosedUtc);

internal sealed record SendSignalRequest(
    Guid TenantId,
    Guid DeviceId,
    string Type,
    string Payload);
