/*
 * Finds the built programs from the folder of the test assembly and runs them with redirected
 * output. Configuration is the name of the output folder's parent, and Root is five parents up
 * from the output folder. For example, Root/tests/ChestCounter.Tests/bin/Debug/<framework> gives
 * Debug, then bin, ChestCounter.Tests, tests and Root. Every path therefore assumes that
 * bin/<Configuration>/<framework> layout.
 */
using System.Diagnostics;

namespace ChestCounter.Tests;

static class Built
{
    static readonly DirectoryInfo Output = new(AppContext.BaseDirectory);
    static readonly string Configuration = Output.Parent!.Name;
    public static readonly string Root = Output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
    public static readonly string Desktop = Path.Combine(Root, "src", "ChestCounter.Desktop", "bin", Configuration, "net48");
    public static readonly string Agent = Path.Combine(Desktop, "agent", "ChestCounter.Agent.exe");
    public static readonly string Parser = Path.Combine(Desktop, "agent", "parser", "ParserPoc.exe");
    public static readonly string Api = Path.Combine(Root, "stubs", "ChestCounterApi", "bin", Configuration, "net10.0", "ChestCounterApi.dll");
    public static readonly string Sample = Path.Combine(Root, "stubs", "sample.replay");

    public static ProcessStartInfo Start(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument to the process separately, so callers need no quoting.
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return start;
    }

    public static (int Code, string Out, string Err) Run(ProcessStartInfo start)
    {
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to its end, so a
        // full pipe on either stream cannot leave the child process and this method waiting on
        // each other.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }
}
