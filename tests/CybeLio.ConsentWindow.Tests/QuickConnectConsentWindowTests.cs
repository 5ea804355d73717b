/*
 * Drives the consent dialog from a test thread while it waits for a decision on a thread of its
 * own. Each test starts RequestDecisionAsync, and OnDialog then finds the visible window by its
 * title and runs an action on it through Invoke. The awaited answer is then checked: true for
 * Aceptar, false for Rechazar, and null when the window is closed with neither.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CybeLio.ConsentWindow.Tests;

public class QuickConnectConsentWindowTests
{
    /// <summary>Waits for the dialog's window to open, then acts on it on its own thread.</summary>
    private static void OnDialog(Action<Form> action)
    {
        // 200 attempts at 50 ms apart give the dialog about ten seconds to appear.
        for (int attempt = 0; attempt < 200; attempt++)
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "CybeLio Enterprise | Solicitud de asistencia" && f.Visible);
            if (form is not null)
            {
                // Invoke blocks until the action has run on the form's thread, so anything the
                // action captures is set before the test goes on.
                form.Invoke(new Action(() => action(form)));
                return;
            }
            Thread.Sleep(50);
        }
        throw new TimeoutException("La ventana de consentimiento no se abrió.");
    }

    /// <summary>
    /// Single throws when no button or more than one button carries the text.
    /// </summary>
    private static Button ButtonOf(Form form, string text) => form.Controls.OfType<Button>().Single(b => b.Text == text);

    [Theory]
    [InlineData("Aceptar", true)]
    [InlineData("Rechazar", false)]
    public async Task ButtonGivesTheDecision(string button, bool decision)
    {
        // The task is not awaited here, because the dialog has to be clicked before it can finish.
        Task<bool?> answer = QuickConnectConsentWindow.RequestDecisionAsync(Guid.NewGuid(), "PC-01");
        OnDialog(form => ButtonOf(form, button).PerformClick());
        Assert.Equal(decision, await answer);
    }

    [Fact]
    public async Task ClosedWithoutAButtonGivesNoDecision()
    {
        Guid requestId = Guid.NewGuid();
        Task<bool?> answer = QuickConnectConsentWindow.RequestDecisionAsync(requestId, "PC-RECEPCION");
        string body = "";
        OnDialog(form =>
        {
            body = string.Join("\n", form.Controls.OfType<Label>().Select(l => l.Text));
            // Closing the window with no button clicked yields a null decision, not false.
            form.Close();
        });
        Assert.Null(await answer);
        Assert.Contains("Equipo: PC-RECEPCION", body);
        Assert.Contains("Solicitud: " + requestId.ToString("D"), body);
    }
}
