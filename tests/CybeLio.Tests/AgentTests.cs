/*
 * Exercises the Windows agent inside the test process. Program.Main runs through
 * TestEnvironment.RunAgent with its console captured, and each test checks the exit code and
 * output for status, quick-connect and usage errors. Other tests cover the diagnostics log that
 * console lines and events reach after redaction. They also load appsettings.json, and they map
 * state names to files under the agent data folder. These tests share that folder and the settings
 * file, so each removes what it writes.
 */
using CybeLio.Agent.Windows;

namespace CybeLio.Tests;

public class AgentStartTests
{
    [Fact]
    public void StatusTellsWhetherTheAgentIsProvisioned()
    {
        // The default state file is deleted first, so the first run sees an unprovisioned agent.
        string stateFile = Path.Combine(TestEnvironment.DataFolder, "CybeLio", "Agent", "state.json");
        File.Delete(stateFile);
        // With no arguments the agent reports its status, and it exits 0 even when it isn't
        // provisioned.
        var (code, output, _) = TestEnvironment.RunAgent();
        Assert.Equal(0, code);
        Assert.Contains("no aprovisionado", output);
        Assert.Contains("ApiBaseUrl: https://localhost:7248", output);

        AgentState state = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // The store named "default" writes the same state.json, so the second run reports this
        // DeviceId. The finally block deletes the file again so later tests start unprovisioned.
        new AgentStateStore("default").Save(state);
        try
        {
            (code, output, _) = TestEnvironment.RunAgent();
            Assert.Equal(0, code);
            Assert.Contains($"DeviceId: {state.DeviceId}", output);
        }
        finally
        {
            File.Delete(stateFile);
        }
    }

    [Fact]
    public void QuickConnectWithoutStateRefusesBeforeTheDialog()
    {
        // Takes two ids and a base64 value of 32 bytes. With no saved state it exits 1, writes
        // nothing to standard output and reports on standard error, so the consent dialog never
        // opens.
        var (code, output, error) = TestEnvironment.RunAgent("quick-connect", Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Convert.ToBase64String(new byte[32]));
        Assert.Equal(1, code);
        Assert.Empty(output);
        Assert.Contains("no aprovisionado", error);
    }

    /// <summary>
    /// An unknown command, or quick-connect with too few arguments, exits 2 with usage text on
    /// standard error.
    /// </summary>
    [Theory]
    [InlineData("connect")]
    [InlineData("quick-connect", "only-one-argument")]
    public void UnknownCommandPrintsUsage(params string[] args)
    {
        var (code, _, error) = TestEnvironment.RunAgent(args);
        Assert.Equal(2, code);
        Assert.StartsWith("Uso:", error);
    }
}

public class AgentDiagnosticsTests
{
    /// <summary>
    /// FileShare.ReadWrite lets this read open the log while another handle may still be writing to
    /// it.
    /// </summary>
    private static string ReadLog()
    {
        using FileStream stream = new(Path.Combine(TestEnvironment.DataFolder, "CybeLio", "Logs", "Agent.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void ConsoleLinesAndEventsReachTheLogRedacted()
    {
        // The unique marker keeps the match from hitting lines that earlier tests left in the
        // shared log.
        string marker = Guid.NewGuid().ToString("N");
        Console.WriteLine("linea " + marker);
        // This write has no line ending, and the assertion below shows that only finished lines
        // reach the log.
        Console.Error.Write("sin fin de linea " + marker);
        AgentDiagnostics.WriteEvent("PRUEBA", "evento " + marker);
        string log = ReadLog();
        // The logged line comes after a space and ends with a line break.
        Assert.Contains(" linea " + marker + Environment.NewLine, log);
        Assert.Contains("[PRUEBA] evento " + marker, log);
        Assert.DoesNotContain("sin fin de linea", log);
    }

    [Theory]
    [InlineData("set support_password=hunter2", "SUPPORT_PASSWORD=[REDACTED]")]
    [InlineData("Authorization: bearer abc.def", "[Authorization header redacted]")]
    [InlineData("Introduzca Token Bearer:", "[Administrative token prompt redacted]")]
    [InlineData("Firma de recuperación: QUJD", "[Cryptographic signature redacted]")]
    public void MatchingLinesAreReplacedWhole(string line, string logged)
    {
        Console.WriteLine(line);
        string log = ReadLog();
        // The last logged line ends with the replacement alone, and the original text appears
        // nowhere, so the whole line is replaced and not just the secret part.
        Assert.EndsWith(" " + logged, log.TrimEnd().Split('\n')[^1]);
        Assert.DoesNotContain(line, log);
    }
}

public class AgentSettingsTests
{
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    [Fact]
    public void LoadReadsKeysInAnyCaseAndIgnoresUnknownOnes()
    {
        // Keys are matched in any case, and the unknown key is ignored. RendezvousPollingSeconds
        // is absent and keeps its default of 2.
        File.WriteAllText(SettingsPath, """{ "apibaseurl": "https://api.example.test", "HEARTBEATSECONDS": 5, "transportCandidatePort": 4100, "Desconocida": true }""");
        try
        {
            AgentSettings settings = AgentSettings.Load();
            Assert.Equal("https://api.example.test", settings.ApiBaseUrl);
            Assert.Equal(5, settings.HeartbeatSeconds);
            Assert.Equal(4100, settings.TransportCandidatePort);
            Assert.Equal(2, settings.RendezvousPollingSeconds);
        }
        finally { File.Delete(SettingsPath); }
    }

    [Fact]
    public void MissingFileOrJsonNullGivesDefaults()
    {
        // A missing file and a JSON null both give defaults: the localhost URL, port 0 and no
        // provisioning code.
        File.Delete(SettingsPath);
        Assert.Equal("https://localhost:7248", AgentSettings.Load().ApiBaseUrl);
        File.WriteAllText(SettingsPath, "null");
        try
        {
            AgentSettings settings = AgentSettings.Load();
            Assert.Equal("https://localhost:7248", settings.ApiBaseUrl);
            Assert.Equal(0, settings.TransportCandidatePort);
            Assert.Null(settings.ProvisioningCode);
        }
        finally { File.Delete(SettingsPath); }
    }
}

public class AgentStateStoreTests
{
    private static readonly string AgentFolder = Path.Combine(TestEnvironment.DataFolder, "CybeLio", "Agent");

    [Fact]
    public void SavedStateLoadsBack()
    {
        AgentState state = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        AgentStateStore store = new("roundtrip");
        store.Save(state);
        Assert.Equal(state, store.Load());
    }

    /// <summary>
    /// Names match regardless of case: "DEFAULT" maps to state.json. The slash in "a/b" is dropped,
    /// giving state-ab.json. Load gives null before any save.
    /// </summary>
    [Theory]
    [InlineData("DEFAULT", "state.json")]
    [InlineData("a/b", "state-ab.json")]
    public void NamesMapToSanitisedFiles(string name, string file)
    {
        string path = Path.Combine(AgentFolder, file);
        File.Delete(path);
        AgentStateStore store = new(name);
        Assert.Null(store.Load());
        store.Save(new AgentState(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()));
        Assert.True(File.Exists(path));
        File.Delete(path);
    }
}
