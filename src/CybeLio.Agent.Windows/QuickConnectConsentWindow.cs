/*
 * Shows a topmost Windows Forms dialog that asks the local user to accept or reject a remote
 * connection request. It returns a task that the caller can await without blocking. The form runs
 * its own message loop on a dedicated STA thread. The task completes with true for Aceptar, false
 * for Rechazar, and null if the window is closed some other way. It faults if building or running
 * the form throws.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class QuickConnectConsentWindow
{
    public static Task<bool?> RequestDecisionAsync(Guid requestId, string computerName)
    {
        // Asynchronous continuations keep awaiting code from resuming on the dialog thread inside
        // the FormClosed handler.
        TaskCompletionSource<bool?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread thread = new(() =>
        {
            // Any exception while building or running the form is passed to the task, so the
            // caller's await does not hang.
            try
            {
                // This stays null when the user closes the window with the title-bar button or
                // Alt+F4.
                bool? decision = null;
                using Form form = new()
                {
                    Text = "CybeLio Enterprise | Solicitud de asistencia",
                    Width = 560,
                    Height = 310,
                    StartPosition = FormStartPosition.CenterScreen,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    TopMost = true,
                    BackColor = Color.White,
                    Font = new Font("Segoe UI", 10F),
                };
                Label title = new()
                {
                    Left = 25,
                    Top = 22,
                    Width = 495,
                    Height = 36,
                    Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(13, 27, 42),
                    Text = "Solicitud de conexión remota"
                };
                Label body = new()
                {
                    Left = 25,
                    Top = 70,
                    Width = 495,
                    Height = 112,
                    Text = $"Equipo: {computerName}\nSolicitud: {requestId:D}\n\n¿Desea autorizar esta solicitud? Solo acepte si reconoce al técnico. La aprobación no concede control remoto automáticamente."
                };
                Button accept = new()
                {
                    Text = "Aceptar",
                    Left = 25,
                    Top = 200,
                    Width = 235,
                    Height = 42,
                    BackColor = Color.FromArgb(30, 100, 235),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                };
                Button reject = new()
                {
                    Text = "Rechazar",
                    Left = 275,
                    Top = 200,
                    Width = 235,
                    Height = 42,
                    BackColor = Color.FromArgb(235, 240, 248),
                    ForeColor = Color.FromArgb(13, 27, 42),
                    FlatStyle = FlatStyle.Flat,
                };
                // The decision is assigned before Close so that the FormClosed handler reads the
                // chosen value.
                accept.Click += (_, _) => { decision = true; form.Close(); };
                reject.Click += (_, _) => { decision = false; form.Close(); };
                form.Controls.AddRange(new Control[] { title, body, accept, reject });
                // FormClosed covers every way the window can close, so the task always completes
                // once the form has been shown.
                form.FormClosed += (_, _) => completion.TrySetResult(decision);
                // This blocks the dedicated thread until the form closes.
                Application.Run(form);
            }
            catch (Exception ex) { completion.TrySetException(ex); }
        })
        {
            // As a background thread, an open dialog does not keep the process alive on shutdown.
            IsBackground = true
        };
        // Windows Forms needs a single-threaded apartment, and the state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
