using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A test that runs the program's Windows build under Wine; skipped with the reason where it can't.</summary>
public sealed class WineFactAttribute : FactAttribute
{
    public WineFactAttribute() { if (WineHost.Missing is { } reason) Skip = reason; }
}

/// <summary>
/// Runs the published program and the stand-ins under Wine on an Xvfb display and a Wine prefix of
/// the tests' own; every process a test starts ends with it.
/// </summary>
public sealed class WineHost : IDisposable
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static readonly string Artifacts = Path.Combine(Root, "artifacts");
    internal static readonly string Home = Path.Combine(Artifacts, "test-home");
    static readonly Lazy<string> Display = new(StartDisplay);
    readonly List<Process> started = [];

    internal static string? Missing =>
        RuntimeInformation.OSArchitecture != Architecture.X64 ? "Debian's Wine runs only x86_64 Windows builds here; this machine is " + RuntimeInformation.OSArchitecture
        : !File.Exists("/usr/bin/wine") ? "Wine is not installed (see README)"
        : !File.Exists(Path.Combine(Artifacts, "win-x64", "BellerelDesktop.exe")) ? "the Windows build is missing: run ./test.sh"
        : null;

    public WineHost(bool windows11 = false, string? shell = "classic")
    {
        // A wineserver left from an earlier run would keep that run's display.
        if (!Display.IsValueCreated) Run("wineserver", "-k");
        Run("bash", Path.Combine(Root, "start.sh"), "--prepare", windows11 ? "--win11" : "--win10");
        if (shell is not null) StandIn("shell", shell).ReadLine();
    }

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "start.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    static string StartDisplay()
    {
        var number = Enumerable.Range(57, 40).First(n => !File.Exists($"/tmp/.X{n}-lock"));
        var xvfb = Process.Start("Xvfb", $":{number} -screen 0 1280x800x24")!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { Run("wineserver", "-k"); Run("kill", xvfb.Id.ToString()); };
        while (!File.Exists($"/tmp/.X11-unix/X{number}")) Thread.Sleep(100);
        return $":{number}";
    }

    static ProcessStartInfo Start(string file, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.Environment["WINEPREFIX"] = Path.Combine(Artifacts, "test-prefix");
        info.Environment["WINEDEBUG"] = "-all";
        info.Environment["DISPLAY"] = Display.Value;
        info.Environment["HOME"] = Home;
        return info;
    }

    internal static string Run(string file, params string[] args)
    {
        using var process = Process.Start(Start(file, args))!;
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    Channel Launch(string exe, string[] args)
    {
        var process = Process.Start(Start("wine", [Path.Combine(Artifacts, exe), .. args]))!;
        started.Add(process);
        return new Channel(process);
    }

    /// <summary>The program, started as the app starts it.</summary>
    internal Channel Program(params string[] args) => Launch("win-x64/BellerelDesktop.exe", args);

    internal Channel StandIn(params string[] args) => Launch("stubs/DesktopStandIns.exe", args);

    /// <summary>
    /// An app-window stand-in: its handle, pid and the channel it logs focus and wheel messages on.
    /// Another application's window runs from a copy of the stand-in under another image name.
    /// </summary>
    internal (string Hwnd, uint Pid, Channel Log) Window(string geometry, bool otherApplication = false)
    {
        var other = Path.Combine(Artifacts, "stubs", "OtherApplication.exe");
        if (otherApplication && !File.Exists(other)) File.Copy(Path.Combine(Artifacts, "stubs", "DesktopStandIns.exe"), other);
        var log = Launch(otherApplication ? "stubs/OtherApplication.exe" : "stubs/DesktopStandIns.exe",
            ["window", .. geometry.Split(' ')]);
        var line = log.Json();
        return (line.GetProperty("hwnd").GetString()!, line.GetProperty("pid").GetUInt32(), log);
    }

    /// <summary>A wallpaper-mode request about the app's window.</summary>
    internal static string Request(int id, string op, string hwnd, uint pid, string extra = "") =>
        $$"""{"id":{{id}},"op":"{{op}}","hwnd":"{{hwnd}}","pid":{{pid}}{{extra}}}""";

    internal static JsonElement Inspect(string hwnd) =>
        JsonDocument.Parse(Run("wine", Path.Combine(Artifacts, "stubs", "DesktopStandIns.exe"), "inspect", hwnd)).RootElement;

    internal static void Input(string xdotool) => Run("xdotool", xdotool.Split(' '));

    public void Dispose()
    {
        foreach (var process in Enumerable.Reverse(started))
        {
            try { process.StandardInput.Close(); } catch (IOException) { }
            if (!process.WaitForExit(5000)) process.Kill(true);
            process.WaitForExit();
        }
    }
}

/// <summary>One process's stdin and stdout, a JSON line at a time.</summary>
internal sealed class Channel(Process process)
{
    Task<string?>? pending;

    internal Process Process => process;

    internal string? ReadLine(int milliseconds = 30_000)
    {
        pending ??= process.StandardOutput.ReadLineAsync();
        if (!pending.Wait(milliseconds)) throw new TimeoutException("no line from " + process.StartInfo.Arguments);
        var line = pending.Result;
        pending = null;
        return line;
    }

    internal JsonElement Json(int milliseconds = 30_000) => JsonDocument.Parse(ReadLine(milliseconds)!).RootElement;

    /// <summary>Skips what the process printed so far, until it stays silent for a second.</summary>
    internal List<string> Drain()
    {
        var lines = new List<string>();
        try { while (ReadLine(1000) is { } line) lines.Add(line); }
        catch (TimeoutException) { }
        return lines;
    }

    internal void Close()
    {
        process.Kill(true);
        process.WaitForExit();
    }

    internal JsonElement Send(string json)
    {
        process.StandardInput.WriteLine(json);
        process.StandardInput.Flush();
        return Json();
    }
}
