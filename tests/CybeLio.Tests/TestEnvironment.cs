using System.Runtime.CompilerServices;

// Tests share the console, the agent's data folder and appsettings.json: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CybeLio.Tests;

internal static class TestEnvironment
{
    /// <summary>LocalApplicationData follows XDG_DATA_HOME on Linux: every agent file goes to a temporary folder.</summary>
    public static string DataFolder => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("cybelio-tests-").FullName);
        // As at the agent's start, before any test swaps the console.
        AgentDiagnostics.Install();
    }

    public static (int Code, string Output, string Error) RunAgent(params string[] args)
    {
        var (output, error) = (Console.Out, Console.Error);
        StringWriter capturedOutput = new(), capturedError = new();
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        try
        {
            int code = CybeLio.Agent.Windows.Program.Main(args).GetAwaiter().GetResult();
            return (code, capturedOutput.ToString(), capturedError.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }
}
