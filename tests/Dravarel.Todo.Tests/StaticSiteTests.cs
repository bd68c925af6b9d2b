/*
 * Checks the embedded server's static-site and CORS behaviour: the index page is served with
 * caching turned off, unknown paths get the same page, and cross-origin requests are allowed for
 * two origins only.
 */
using System.Net;

namespace Dravarel.Todo.Tests;

public class StaticSiteTests
{
    [Fact]
    public async Task Root_ServesIndexWithNoCacheHeaders_AndHistoryRoutesFallBackToIt()
    {
        await using var server = await RunningServer.StartAsync();

        using var root = await server.Client.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, root.StatusCode);
        Assert.Equal("text/html", root.Content.Headers.ContentType?.MediaType);
        // NonValidated keeps the Cache-Control value as sent, so the exact string can be compared.
        Assert.Equal("no-cache, no-store, must-revalidate", root.Headers.NonValidated["Cache-Control"].ToString());
        Assert.Equal("no-cache", root.Headers.Pragma.ToString());
        var index = await root.Content.ReadAsStringAsync();
        // The page must mention /task/all, which marks it as the app's real index page.
        Assert.Contains("/task/all", index);

        // A history-style route: an unknown path returns 200 with the same index page.
        using var route = await server.Client.GetAsync("/any/route");
        Assert.Equal(HttpStatusCode.OK, route.StatusCode);
        Assert.Equal(index, await route.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Cors_AllowsHostUrlAndForEndUrlOrigins_Only()
    {
        await using var server = await RunningServer.StartAsync();

        async Task<string?> AllowedOriginAsync(string origin)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/task/all");
            request.Headers.Add("Origin", origin);
            using var response = await server.Client.SendAsync(request);
            // Returns null when the server adds no Access-Control-Allow-Origin header, meaning the
            // origin is refused.
            return response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
        }

        Assert.Equal(server.Settings.WebServer.HostUrl, await AllowedOriginAsync(server.Settings.WebServer.HostUrl));
        // This fixed origin is allowed in addition to the host URL.
        Assert.Equal("http://localhost:5174", await AllowedOriginAsync("http://localhost:5174"));
        // Any other origin gets no allow header.
        Assert.Null(await AllowedOriginAsync("http://elsewhere.example"));
    }
}
