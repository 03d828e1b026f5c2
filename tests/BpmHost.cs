using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using BelraNo.Bpm.Data.Enums;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelraNo.Bpm.Tests;

/// <summary>
/// The example host on a fresh SQLite file, one per test class.
/// </summary>
public class BpmHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// A fresh GUID file per fixture keeps each test class's data apart.
    /// </summary>
    private readonly string dbFile = Path.Combine(Path.GetTempPath(), $"bpm-test-{Guid.NewGuid():N}.db");

    public BpmHost()
    {
        // the module looks for node handlers in the entry assembly, which under the test runner is not the example
        Assembly.SetEntryAssembly(typeof(Program).Assembly);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("ConnectionStrings:Default", $"Data Source={dbFile}");

    public ISqlSugarClient Db => Services.GetRequiredService<ISqlSugarClient>();

    public async Task<HttpResponseMessage> Call(long? memberId, string url, object? body = null)
    {
        // A new client per call keeps one member's header from carrying into the next call.
        var client = CreateClient();
        // A null member sends no header; this is how the 401 answers are reached.
        if (memberId is not null) client.DefaultRequestHeaders.Add("X-Member-Id", memberId.ToString());
        return body is null ? await client.GetAsync(url) : await client.PostAsJsonAsync(url, body);
    }

    /// <summary>
    /// POST (or GET without a body) as the member; the answer must be a success.
    /// </summary>
    public async Task<JsonElement> Json(long memberId, string url, object? body = null)
    {
        var response = await Call(memberId, url, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, text);
        // An empty body yields a default element. Clone detaches the element from its document.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// Background work ends after the call returns: read until done, for at most ten seconds.
    /// </summary>
    public static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var value = await read();
        // 200 reads 50 ms apart gives the ten-second limit.
        for (var i = 0; i < 200 && !done(value); i++)
        {
            await Task.Delay(50);
            value = await read();
        }
        // The message carries the last value read, serialized.
        Assert.True(done(value), $"not reached: {JsonSerializer.Serialize(value)}");
        return value;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        File.Delete(dbFile);
    }
}
