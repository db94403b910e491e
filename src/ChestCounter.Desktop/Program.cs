/// <summary>
/// Launches the desktop window, or, given only the argument --smoke, just checks that both
/// executables under the app's agent folder exist.
/// </summary>
internal static class Program
{
    internal static string AgentPath => Path.Combine(AppContext.BaseDirectory, "agent", "ChestCounter.Agent.exe");
    private static string ParserPath => Path.Combine(AppContext.BaseDirectory, "agent", "parser", "ParserPoc.exe");

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--smoke")
        {
            // Returns 2 if either file is missing, and no window is opened.
            return File.Exists(AgentPath) && File.Exists(ParserPath) ? 0 : 2;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new AgentWindow());
        return 0;
    }
}
