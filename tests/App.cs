using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

// One window at a time: the tests share the display and the keyboard focus.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelbeVik.Tests;

/// <summary>The built program, started as a user starts it; the test speaks for its page on standard input and output.</summary>
public sealed class App : IDisposable
{
    private static readonly string Exe = Path.Combine(FindRoot(), "src", "bin", "Debug", "net48", "BelbeVik.exe");
    private readonly Process process;
    private readonly BlockingCollection<string> lines = new();

    public App(string? speedTestUrl = null)
    {
        var info = new ProcessStartInfo("mono", Exe)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        info.Environment["ALINTV_APPDATA_DIR"] = DataDir;
        if (speedTestUrl != null) info.Environment["ALINTV_SPEEDTEST_URL"] = speedTestUrl;
        process = Process.Start(info)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    public string DataDir { get; } = Directory.CreateTempSubdirectory("belbevik-").FullName;

    public void Send(string json)
    {
        process.StandardInput.WriteLine(json);
        process.StandardInput.Flush();
    }

    /// <summary>The next message the program posts with this action (and reqId, if given); others are passed over.</summary>
    public JsonElement Reply(string action, string? reqId = null, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (lines.TryTake(out var line, (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds)))
        {
            var message = JsonDocument.Parse(line).RootElement;
            if (message.GetProperty("action").GetString() == action &&
                (reqId == null || message.GetProperty("reqId").GetString() == reqId)) return message;
        }
        throw new TimeoutException($"no {action} in {seconds} s");
    }

    public JsonElement Request(string json, string replyAction)
    {
        Send(json);
        return Reply(replyAction);
    }

    /// <summary>A visible window of the program's process, other than those given, found by its process id.</summary>
    public string Window(params string[] except)
    {
        for (var tries = 0; tries < 100; tries++, Thread.Sleep(100))
        {
            var found = Xdotool("search", "--onlyvisible", "--pid", process.Id.ToString())
                .Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(w => !except.Contains(w));
            if (found != null) return found;
        }
        throw new TimeoutException("no window of the program");
    }

    /// <summary>The program's window, once its page has loaded.</summary>
    public string LoadedWindow()
    {
        Request("{\"action\":\"GET_APP_INFO\"}", "APP_INFO");
        return Window();
    }

    /// <summary>Gives the window the keyboard focus, then runs xdotool's commands (key ..., type ...) on it.</summary>
    public static void Keys(string window, params string[] commands) =>
        Xdotool(new[] { "windowfocus", "--sync", window }.Concat(commands).ToArray());

    public int ExitCode(int seconds = 20)
    {
        Assert.True(process.WaitForExit(seconds * 1000), "the program did not end");
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        Directory.Delete(DataDir, true);
    }

    private static string Xdotool(params string[] args)
    {
        var info = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var xdotool = Process.Start(info)!;
        var output = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        return output;
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "BelbeVik.csproj"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}

/// <summary>An HTTP server on 127.0.0.1 only, answering each request with the given handler.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener listener = new();

    public LocalServer(Func<HttpListenerContext, Task> handle)
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    try { await handle(context); context.Response.Close(); } catch { }
                });
            }
        });
    }

    public string Url { get; }

    /// <summary>A port on 127.0.0.1 that nothing listens on.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => listener.Close();
}
