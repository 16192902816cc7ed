/*
 * Drives FETCH_URL against a local HTTP server: a redirect, invalid URLs, a timeout and a cancel,
 * with each reply matched to its request by reqId.
 */
using System.Diagnostics;
using System.Text;

namespace BelbeVik.Tests;

public class FetchTests
{
    /// <summary>
    /// The text has 15 characters but 17 UTF-8 bytes, because ü and ğ take two bytes each, so the
    /// bytes check proves the app counts encoded bytes rather than characters.
    /// </summary>
    private const string Body = "Merhaba dünya ğ";

    /// <summary>
    /// /redirect sends the client on to /page with two secrets in the query, /slow waits 10 s and
    /// then ends with an empty body, and every other path, /page included, returns Body.
    /// </summary>
    private static LocalServer Server() => new(async context =>
    {
        var path = context.Request.Url!.AbsolutePath;
        if (path == "/redirect") context.Response.Redirect("/page?user=u&password=secret1&pass=secret2");
        else if (path == "/slow") await Task.Delay(10000);
        else await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Body));
    });

    [Fact]
    public void FetchFollowsTheRedirectAndMasksPasswordsInTheFinalUrl()
    {
        using var server = Server();
        using var app = new App();
        app.Send($"{{\"action\":\"FETCH_URL\",\"reqId\":\"f1\",\"url\":\"{server.Url}redirect\"}}");

        var reply = app.Reply("FETCH_URL_RESPONSE", "f1");
        Assert.True(reply.GetProperty("success").GetBoolean());
        Assert.Equal(200, reply.GetProperty("statusCode").GetInt32());
        Assert.Equal(Body, reply.GetProperty("responseText").GetString());
        Assert.Equal(Encoding.UTF8.GetByteCount(Body), reply.GetProperty("bytes").GetInt32());
        // Both password and pass become *** while user=u stays, and the host, path and order of
        // the query are kept.
        Assert.Equal(server.Url + "page?user=u&password=***&pass=***", reply.GetProperty("finalUrl").GetString());
    }

    [Fact]
    public void EmptyAndNonHttpUrlsAnswerErrors()
    {
        using var app = new App();
        app.Send("{\"action\":\"FETCH_URL\",\"reqId\":\"e1\",\"url\":\"\"}");
        Assert.Equal("Empty URL", app.Reply("FETCH_URL_RESPONSE", "e1").GetProperty("error").GetString());
        app.Send("{\"action\":\"FETCH_URL\",\"reqId\":\"e2\",\"url\":\"ftp://127.0.0.1/list.m3u\"}");
        Assert.Equal("Invalid HTTP/HTTPS URL", app.Reply("FETCH_URL_RESPONSE", "e2").GetProperty("error").GetString());
    }

    [Fact]
    public void SlowServerTimesOutAfterTimeoutSec()
    {
        using var server = Server();
        using var app = new App();
        var watch = Stopwatch.StartNew();
        // timeoutSec 3 is much shorter than the server's 10 s wait, and the range 2.5 to 7 s
        // leaves room for startup and scheduling.
        app.Send($"{{\"action\":\"FETCH_URL\",\"reqId\":\"t1\",\"url\":\"{server.Url}slow\",\"timeoutSec\":3}}");

        var reply = app.Reply("FETCH_URL_RESPONSE", "t1");
        Assert.False(reply.GetProperty("success").GetBoolean());
        Assert.True(reply.GetProperty("cancelled").GetBoolean());
        Assert.InRange(watch.Elapsed.TotalSeconds, 2.5, 7);
    }

    [Fact]
    public void CancelFetchEndsAWaitingFetch()
    {
        using var server = Server();
        using var app = new App();
        var watch = Stopwatch.StartNew();
        app.Send($"{{\"action\":\"FETCH_URL\",\"reqId\":\"c1\",\"url\":\"{server.Url}slow\"}}");
        // The pause lets the fetch reach the server before the cancel arrives; finishing under 5 s
        // shows the cancel ended it, not the server's 10 s reply.
        Thread.Sleep(1000);
        app.Send("{\"action\":\"CANCEL_FETCH\",\"reqId\":\"c1\"}");

        Assert.True(app.Reply("FETCH_URL_RESPONSE", "c1").GetProperty("cancelled").GetBoolean());
        Assert.True(watch.Elapsed.TotalSeconds < 5);
    }
}
