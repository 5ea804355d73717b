/*
 * Copies the process's console output and error streams into an append-only log file under the
 * local application data folder, and records start, unhandled-exception and unobserved-task events
 * there. Install opens the log, replaces Console.Out and Console.Error with tee writers and hooks
 * the global exception events. WriteEvent and the tee writers then share the one static writer,
 * passing every line through Redact under the shared Gate lock.
 */
using System.Text;

internal static class AgentDiagnostics
{
    /// <summary>
    /// The lock is reentrant, so WriteEvent called from inside Install does not deadlock.
    /// </summary>
    private static readonly object Gate = new();
    private static StreamWriter? _writer;
    private static bool _installed;

    public static void Install()
    {
        lock (Gate)
        {
            // The flag is set before the try, so later calls do not retry a failed setup.
            if (_installed) return;
            _installed = true;
            try
            {
                string root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CybeLio",
                    "Logs");
                Directory.CreateDirectory(root);
                // FileShare.ReadWrite lets other processes open the log while it is held, and
                // AutoFlush writes each line to disk at once.
                _writer = new StreamWriter(
                    new FileStream(Path.Combine(root, "Agent.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                    new UTF8Encoding(false))
                {
                    AutoFlush = true
                };
                Console.SetOut(new DiagnosticWriter(Console.Out, _writer));
                Console.SetError(new DiagnosticWriter(Console.Error, _writer));
                // Only the exception's type name is logged, not its message.
                AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                    WriteEvent("UNHANDLED", e.ExceptionObject.GetType().Name);
                TaskScheduler.UnobservedTaskException += (_, e) =>
                    WriteEvent("UNOBSERVED", e.Exception.GetType().Name);
                WriteEvent("START", "Persistent Agent diagnostics enabled");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Agent diagnostic initialization failed: " + ex.GetType().Name);
            }
        }
    }

    public static void WriteEvent(string eventName, string detail)
    {
        lock (Gate)
        {
            try
            {
                // Until Install succeeds, _writer is null and the event is dropped silently.
                _writer?.WriteLine($"{DateTimeOffset.UtcNow:O} [{eventName}] {Redact(detail)}");
            }
            catch
            {
                // Diagnostics must never destabilize the support session.
            }
        }
    }

    /// <summary>
    /// Each character reaches the wrapped console at once, while the log gets whole lines, each
    /// timestamped and redacted when its '\n' arrives.
    /// </summary>
    private sealed class DiagnosticWriter : TextWriter
    {
        private readonly TextWriter _console;
        private readonly TextWriter _log;
        private readonly StringBuilder _pending = new();

        public DiagnosticWriter(TextWriter console, TextWriter log)
        {
            _console = console;
            _log = log;
        }

        public override Encoding Encoding => _console.Encoding;

        public override void Write(char value)
        {
            lock (Gate)
            {
                _console.Write(value);
                if (value == '\n')
                {
                    // Trimming '\r' keeps CRLF line endings from leaving a carriage return in the
                    // logged line.
                    _log.WriteLine($"{DateTimeOffset.UtcNow:O} {Redact(_pending.ToString().TrimEnd('\r'))}");
                    _pending.Clear();
                }
                else if (_pending.Length < 8192)
                {
                    // Past 8192 characters on one line, further characters still reach the console
                    // but not the log.
                    _pending.Append(value);
                }
            }
        }

        public override void Write(string? value)
        {
            if (value is null) return;
            foreach (char c in value) Write(c);
        }

        public override void WriteLine(string? value)
        {
            Write(value);
            // '\n' is written directly rather than NewLine, so the buffered line is always closed
            // and logged.
            Write('\n');
        }

        public override void Flush()
        {
            lock (Gate)
            {
                _console.Flush();
                _log.Flush();
            }
        }
    }

    private static string Redact(string line)
    {
        // A case-insensitive match replaces the whole line, and the first matching check wins; for
        // example "Authorization: Bearer abc" becomes "[Authorization header redacted]".
        if (line.Contains("SUPPORT_PASSWORD=", StringComparison.OrdinalIgnoreCase))
            return "SUPPORT_PASSWORD=[REDACTED]";
        if (line.Contains("Bearer ", StringComparison.OrdinalIgnoreCase))
            return "[Authorization header redacted]";
        if (line.Contains("Token Bearer", StringComparison.OrdinalIgnoreCase))
            return "[Administrative token prompt redacted]";
        if (line.Contains("Firma de recuperación", StringComparison.OrdinalIgnoreCase))
            return "[Cryptographic signature redacted]";
        return line;
    }
}
