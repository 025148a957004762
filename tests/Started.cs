using System.Collections.Concurrent;
using System.Diagnostics;
using Xunit;

// The tests share one X server's input, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A built program started as its users start it: mono Program.exe args, under the
/// Windows stand-in of stubs/.</summary>
sealed class Started : IDisposable
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    readonly Process process;
    readonly BlockingCollection<string> output = new(), errors = new();

    public Started(string name, string arguments = "", bool display = true)
        : this(display, "mono", $"{Path.Combine(Root, name, "bin", Configuration, "net48", name)}.exe {arguments}") { }

    Started(bool display, string file, string arguments)
    {
        var start = new ProcessStartInfo(file, arguments)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        string stubs = Path.Combine(Root, "stubs");
        start.Environment["LD_LIBRARY_PATH"] = stubs;
        start.Environment["LD_PRELOAD"] = Path.Combine(stubs, "libuser32.so");
        if (!display) start.Environment.Remove("DISPLAY");
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, line) => { if (line.Data != null) output.Add(line.Data); };
        process.ErrorDataReceived += (_, line) => { if (line.Data != null) errors.Add(line.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>The stand-in Explorer window, in front with its file view focused.</summary>
    public static Started Explorer(string arguments = "")
    {
        var explorer = new Started(true, Path.Combine(Root, "stubs", "explorer"), arguments);
        Thread.Sleep(500);
        return explorer;
    }

#if DEBUG
    const string Configuration = "Debug";
#else
    const string Configuration = "Release";
#endif

    static string FindRoot(string folder) =>
        Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    /// <summary>The next stdout line, or null when none comes within the time.</summary>
    public string? Line(int milliseconds = 5000) => output.TryTake(out var line, milliseconds) ? line : null;

    /// <summary>Whether a stderr line holding the text comes within the time; Mono's own
    /// warnings on stderr are passed over.</summary>
    public bool ErrorWith(string text, int milliseconds = 5000)
    {
        var end = DateTime.Now.AddMilliseconds(milliseconds);
        while (errors.TryTake(out var line, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            if (line.Contains(text)) return true;
        return false;
    }

    public void Send(string command)
    {
        process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
        Thread.Sleep(300);
    }

    /// <summary>The exit code once the program ends within the time, else null.</summary>
    public int? Exit(int milliseconds = 10000)
    {
        if (!process.WaitForExit(milliseconds)) return null;
        process.WaitForExit(); // Drains stdout and stderr.
        return process.ExitCode;
    }

    /// <summary>Runs xdotool with these arguments and waits for it.</summary>
    public static void Input(string arguments) => Process.Start("xdotool", arguments)!.WaitForExit();

    /// <summary>Holds the keys down for the time, then lets them go.</summary>
    public static void Hold(string keys, int milliseconds = 600)
    {
        Input("keydown " + keys);
        Thread.Sleep(milliseconds);
        Input("keyup " + keys);
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
    }
}
