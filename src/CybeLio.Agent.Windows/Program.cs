/*
 * Defines the agent's wire records for signal pulls, control greetings and transport offers, plus
 * a console entry point that dispatches on the exact argument list. Settings and a state store are
 * loaded before any command runs. The entry point then prints status, runs an identity-key
 * operation, or collects a consent decision and prints it signed as JSON. Any exception ends with
 * its message on standard error and exit code 1, and an unrecognised argument list prints usage
 * and exits 2.
 */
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

internal static class Program
{
    /// <summary>
    /// The store and every key operation receive this same name, so they all address one local
    /// identity.
    /// </summary>
    private const string StateName = "default";

    internal static async Task<int> Main(string[] args)
    {
        // Called outside the try block, so an exception thrown by Install itself is not turned
        // into exit code 1.
        AgentDiagnostics.Install();
        try
        {
            var settings = AgentSettings.Load();
            var store = new AgentStateStore(StateName);
            // List patterns match the whole array, so ["public-key", "x"] falls through to default
            // and returns 2.
            switch (args)
            {
                case []:
                    var state = store.Load();
                    Console.WriteLine(state is null ? "Agente no aprovisionado todavía." : $"DeviceId: {state.DeviceId}");
                    Console.WriteLine($"ApiBaseUrl: {settings.ApiBaseUrl}");
                    return 0;
                case ["inspect-key"]:
                    Console.WriteLine(AgentIdentityKey.InspectKeyContext(StateName));
                    return 0;
                case ["public-key"]:
                    Console.WriteLine(AgentIdentityKey.GetOrCreatePublicKey(StateName));
                    return 0;
                case ["verify-key"]:
                    bool verified = AgentIdentityKey.VerifyLocalChallenge(StateName);
                    Console.WriteLine(verified ? "Clave local verificada." : "La firma de la clave local no se pudo verificar.");
                    // A failed signature returns 1, the same code the catch block returns for
                    // errors.
                    return verified ? 0 : 1;
                case ["prepare-recovery-key"]:
                    Console.WriteLine(AgentIdentityKey.PrepareRecoveryKey(StateName));
                    return 0;
                // Needs exactly three operands after the command; the nonce stays text here and is
                // passed on as given.
                case ["quick-connect", var request, var challenge, var nonceBase64]:
                    var identity = store.Load() ?? throw new InvalidOperationException("Agente no aprovisionado: no hay estado guardado.");
                    // Malformed ids make Guid.Parse throw before the window opens, ending in exit
                    // code 1.
                    Guid requestId = Guid.Parse(request), challengeId = Guid.Parse(challenge);
                    bool? answer = await QuickConnectConsentWindow.RequestDecisionAsync(requestId, Environment.MachineName);
                    // Null means the window closed without a choice; throwing here skips signing,
                    // so only an explicit yes or no is ever signed.
                    if (answer is null) throw new OperationCanceledException("Ventana cerrada sin respuesta. No se firma ninguna decisión.");
                    // A refusal (false) is signed and printed just like an approval.
                    var decision = QuickConnectConsentSigner.SignExplicitDecision(StateName, challengeId, requestId, identity.DeviceId, identity.InstallationId, identity.TenantId, nonceBase64, answer.Value);
                    Console.WriteLine(JsonSerializer.Serialize(decision));
                    return 0;
                default:
                    Console.Error.WriteLine("Uso: CybeLio.Agent.Windows [inspect-key | public-key | verify-key | prepare-recovery-key | quick-connect REQUEST_ID CHALLENGE_ID NONCE_BASE64]");
                    return 2;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
