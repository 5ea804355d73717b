/*
 * Runs one bind of this device to a quick-connect request from a button click. The click reads the
 * request id, loads the saved agent identity and the API address, and sends both through
 * QuickConnectSourceBindingClient. The key named by StateName signs the challenge, and the outcome
 * or the error goes into ResultText.
 */
using System.Net.Http;
using System.Windows;
using CybeLio.Agent.Windows;

namespace CybeLio.Desktop.Wpf;

/// <summary>
/// Binds this device, as the agent's saved identity, to a quick-connect request as its source.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The same name selects both the saved state and the signing key, so the identity that is sent
    /// and the signature that proves it come from one provisioning.
    /// </summary>
    private const string StateName = "default";

    public MainWindow() => InitializeComponent();

    private async void OnBindClick(object sender, RoutedEventArgs e)
    {
        // The button stays disabled across the await, so a second click can't start a parallel
        // bind.
        BindButton.IsEnabled = false;
        try
        {
            if (!Guid.TryParse(RequestIdBox.Text.Trim(), out Guid requestId))
                throw new FormatException("Identificador de solicitud inválido.");
            // Load gives null when nothing is saved, which becomes an error shown to the user
            // rather than a request with no identity.
            AgentState state = new AgentStateStore(StateName).Load()
                ?? throw new InvalidOperationException("Agente no aprovisionado: no hay estado guardado.");
            using HttpClient http = new() { BaseAddress = new Uri(AgentSettings.Load().ApiBaseUrl) };
            var result = await QuickConnectSourceBindingClient.BindAsync(
                http,
                requestId,
                new QuickConnectSourceBindingClient.DeviceIdentity(state.DeviceId, state.InstallationId, state.TenantId),
                hash => AgentIdentityKey.SignChallenge(StateName, hash));
            ResultText.Text = $"Estado: {result.Status}\n" +
                              $"Sesión: {result.SessionId?.ToString() ?? "ninguna"}\n" +
                              $"Transporte autorizado: {(result.TransportAuthorized ? "sí" : "no")}";
        }
        catch (Exception ex)
        {
            // Parse, state, HTTP and signing failures all end here as a plain message.
            ResultText.Text = ex.Message;
        }
        finally
        {
            BindButton.IsEnabled = true;
        }
    }
}
