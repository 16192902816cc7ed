/*
 * Checks that SPEED_TEST downloads from the address given to App, sends progress before its
 * result, and reports an error when nothing is listening.
 */
namespace BelbeVik.Tests;

public class SpeedTestTests
{
    [Fact]
    public void DownloadsFromTheSetAddressWithProgress()
    {
        // 20 chunks of 256 KiB make 5,242,880 bytes, and the 70 ms pauses spread them over about
        // 1.4 s, so a progress message comes before the result.
        const int chunk = 256 * 1024, chunks = 20;
        using var server = new LocalServer(async context =>
        {
            context.Response.ContentLength64 = chunk * chunks;
            for (var i = 0; i < chunks; i++)
            {
                await context.Response.OutputStream.WriteAsync(new byte[chunk]);
                await Task.Delay(70);
            }
        });
        using var app = new App(server.Url);
        app.Send("{\"action\":\"SPEED_TEST\",\"reqId\":\"s1\"}");

        Assert.True(app.Reply("SPEED_TEST_PROGRESS", "s1").GetProperty("bytes").GetInt64() > 0);
        var result = app.Reply("SPEED_TEST_RESULT", "s1");
        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal(chunk * chunks, result.GetProperty("bytes").GetInt64());
        Assert.True(result.GetProperty("mbps").GetDouble() > 0);
    }

    [Fact]
    public void ClosedPortFailsWithAnError()
    {
        // No server is started on this port, so the download cannot connect.
        using var app = new App($"http://127.0.0.1:{LocalServer.FreePort()}/");
        app.Send("{\"action\":\"SPEED_TEST\",\"reqId\":\"s2\"}");

        var result = app.Reply("SPEED_TEST_RESULT", "s2");
        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.NotEmpty(result.GetProperty("error").GetString()!);
    }
}
