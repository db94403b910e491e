/*
 * A Windows Forms window that runs the agent executable at Program.AgentPath with command verbs
 * and shows its output in a read-only log. Each command button starts its own short-lived process.
 * The Start/Stop button keeps one long-running "run" process in the running field, which is killed
 * on Stop or when the form closes. Process events arrive on worker threads, so every log or button
 * update goes through Post, which hands the work to the UI thread and drops it once the window is
 * gone.
 */
using System.Diagnostics;

sealed class AgentWindow : Form
{
    readonly TextBox apiUrl = new() { Width = 300 }, pairingCode = new() { Width = 120 };
    readonly TextBox log = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    readonly Button startStop = new() { Text = "Start", AutoSize = true };
    /// <summary>
    /// The single "run" process, or null when none is running. Only that process's own Exited
    /// handler sets it back to null, so after Stop the button keeps reading "Stop" until the
    /// process has really exited.
    /// </summary>
    Process running;

    public AgentWindow()
    {
        Text = "Chest Counter";
        Width = 720;
        Height = 480;
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        bar.Controls.AddRange([new Label { Text = "API URL", AutoSize = true }, apiUrl, Command("Configure", () => ["configure", apiUrl.Text]),
            new Label { Text = "Pairing code", AutoSize = true }, pairingCode, Command("Pair", () => ["pair", pairingCode.Text]),
            Command("Status", () => ["status"]), Command("Sync now", () => ["once"]), startStop]);
        startStop.Click += (_, _) =>
        {
            // Stop only kills the process and leaves running set; the Exited handler in Run clears
            // it and restores the "Start" text.
            if (running is null) { running = Run("run"); startStop.Text = "Stop"; }
            else running.Kill();
        };
        FormClosing += (_, _) => running?.Kill();
        Controls.Add(log);
        // The bar is added after the log so the Top-docked bar claims its edge before the
        // Fill-docked log takes the rest, because docking is laid out from the last added control.
        // In the other order the log would run under the bar.
        Controls.Add(bar);
    }

    Button Command(string text, Func<string[]> arguments)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => Run(arguments());
        return button;
    }

    Process Run(params string[] arguments)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(Program.AgentPath, string.Join(" ", arguments.Select(Quote)))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true },
            EnableRaisingEvents = true
        };
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) Append(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Append(e.Data); };
        process.Exited += (_, _) =>
        {
            // The parameterless WaitForExit also waits for the redirected output and error streams
            // to be read to the end, so the exit-code line is logged after the process's last
            // output line.
            process.WaitForExit();
            Append($"> {string.Join(" ", arguments)}: exit code {process.ExitCode}");
            // The check against running means that the exit of a one-shot command never resets the
            // Start/Stop button while a "run" process is still active.
            Post(() => { if (running == process) { running = null; startStop.Text = "Start"; } });
        };
        Append("> " + string.Join(" ", arguments));
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// For example, the argument a"b becomes "a\"b".
    /// </summary>
    static string Quote(string argument) => "\"" + argument.Replace("\"", "\\\"") + "\"";

    void Append(string line) => Post(() => log.AppendText(line + Environment.NewLine));

    void Post(Action action)
    {
        // BeginInvoke throws InvalidOperationException when the form has no handle or has been
        // disposed. The filter swallows the exception only in those cases, so output that arrives
        // after the window closes is dropped.
        try { BeginInvoke(action); }
        catch (InvalidOperationException) when (IsDisposed || !IsHandleCreated) { }
    }
}
