using System.Diagnostics;

namespace IxveRo.Tests;

/// <summary>
/// Runs the built net48 launcher and installer under Mono as a user does: in a temporary folder
/// with its own HOME (so %LOCALAPPDATA% is HOME/.local/share), on an X server of its own.
/// </summary>
public sealed class MonoApp : IDisposable
{
    private readonly List<Process> _started = new();
    private Process? _xvfb;

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ixvero-mono-" + Guid.NewGuid().ToString("N"));
    public string Home => Path.Combine(Root, "home");
    public string LocalAppData => Path.Combine(Home, ".local", "share");
    public string PrivateDotNet => Path.Combine(LocalAppData, "DrameNex", "dotnet");
    public string Display { get; private set; } = "";
    public string? HttpProxy { get; init; }

    public MonoApp() => Directory.CreateDirectory(Home);

    private static readonly string TestBin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    public static readonly string[] SharedFrameworks = { "Microsoft.NETCore.App", "Microsoft.AspNetCore.App", "Microsoft.WindowsDesktop.App" };

    /// <summary>A path in the repository (the test assembly sits in tests/IxveRo.Tests/bin/Configuration/net10.0).</summary>
    public static string RepoPath(params string[] parts) =>
        Path.GetFullPath(Path.Combine(new[] { TestBin, "..", "..", "..", "..", ".." }.Concat(parts).ToArray()));

    /// <summary>The net48 output of a sibling project, built by the test project's ProjectReference.</summary>
    public static string BuiltDir(string project) =>
        RepoPath(project, "bin", Path.GetFileName(Path.GetDirectoryName(TestBin))!, "net48");

    /// <summary>Copies a project's built output into Root/name and returns that folder.</summary>
    public string CopyBuilt(string project, string name)
    {
        var dir = Path.Combine(Root, name);
        Directory.CreateDirectory(dir);
        foreach (var file in Directory.GetFiles(BuiltDir(project)))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        return dir;
    }

    /// <summary>A .NET 10 root as the programs check it: dotnet.exe and a 10.x folder per named shared framework.</summary>
    public static void MakeDotNetRoot(string root, params string[] frameworks)
    {
        if (frameworks.Length == 0) frameworks = SharedFrameworks;
        foreach (var framework in frameworks)
            Directory.CreateDirectory(Path.Combine(root, "shared", framework, "10.0.0"));
        File.WriteAllText(Path.Combine(root, "dotnet.exe"), "");
    }

    /// <summary>`xvfb-run -a mono exe args` with HOME set; waits up to 60 s for it and returns its exit code and output.</summary>
    public (int ExitCode, string Out) Run(string exe, params string[] args)
    {
        // xvfb-run -a takes the first free server number from -n on; a random start keeps concurrent runs apart.
        var process = Start("xvfb-run", new[] { "-a", "-n", Random.Shared.Next(100, 30000).ToString(), "mono", exe }.Concat(args));
        var output = process.StandardOutput.ReadToEndAsync();
        var exitCode = WaitExit(process, 60000);
        return (exitCode, output.Wait(10000) ? output.Result : "");
    }

    /// <summary>Starts `mono exe args` on this instance's own Xvfb display (started on first use).</summary>
    public Process StartOnDisplay(string exe, params string[] args)
    {
        if (_xvfb == null)
        {
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x1024x24 -nolisten tcp")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            })!;
            _xvfb.BeginErrorReadLine();
            var line = _xvfb.StandardOutput.ReadLineAsync();
            if (!line.Wait(10000) || string.IsNullOrWhiteSpace(line.Result)) throw new InvalidOperationException("Xvfb did not start");
            Display = ":" + line.Result.Trim();
        }
        return Start("mono", new[] { exe }.Concat(args));
    }

    /// <summary>Waits up to timeoutMs for a visible window whose name satisfies match and returns its id.</summary>
    public string WaitWindow(Func<string, bool> match, int timeoutMs = 30000)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            // Mono names each control's X window after its text; xdotool's --name pattern cannot match
            // the Thai texts, so every visible named window is listed and its name read back.
            foreach (var id in Xdotool("search", "--onlyvisible", "--name", ".").Split('\n', StringSplitOptions.RemoveEmptyEntries))
                if (match(Xdotool("getwindowname", id).TrimEnd('\n'))) return id;
            Thread.Sleep(250);
        }
        throw new TimeoutException("no visible window matched within " + timeoutMs + " ms");
    }

    /// <summary>Clicks inside the window (a button fills its own X window).</summary>
    public void Click(string windowId) => Xdotool("mousemove", "--window", windowId, "10", "10", "click", "1");

    public string Xdotool(params string[] args)
    {
        var process = Start("xdotool", args);
        var output = process.StandardOutput.ReadToEndAsync();
        WaitExit(process, 10000);
        return output.Result;
    }

    /// <summary>Waits up to timeoutMs for the process to end; on timeout it is killed and the test fails.</summary>
    public static int WaitExit(Process process, int timeoutMs)
    {
        if (!process.WaitForExit(timeoutMs))
        {
            process.Kill(true);
            throw new TimeoutException(process.StartInfo.FileName + " did not exit within " + timeoutMs + " ms");
        }
        return process.ExitCode;
    }

    private Process Start(string fileName, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        psi.Environment["HOME"] = Home;
        // A runtime named by the test runner's own DOTNET_ROOT must not count as found.
        psi.Environment.Remove("DOTNET_ROOT");
        if (Display.Length > 0) psi.Environment["DISPLAY"] = Display;
        if (HttpProxy != null) psi.Environment["http_proxy"] = HttpProxy;
        var process = Process.Start(psi)!;
        process.BeginErrorReadLine();
        _started.Add(process);
        return process;
    }

    public void Dispose()
    {
        foreach (var process in _started)
        {
            try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
            process.Dispose();
        }
        if (_xvfb != null)
        {
            // SIGTERM lets Xvfb remove its socket and lock file.
            using (var kill = Process.Start("kill", _xvfb.Id.ToString())!) kill.WaitForExit(5000);
            if (!_xvfb.WaitForExit(5000)) _xvfb.Kill();
            _xvfb.Dispose();
        }
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
