/*
 * Starts the real embedded web server for one test and wraps an HttpClient aimed at it. StartAsync
 * picks a free loopback port, points the connection string at a fresh database path and starts the
 * service. SendAsync posts JSON with an optional bearer token and parses the reply, and
 * CreateDbContext opens the same SQLite file for direct setup or checks. The assembly attribute
 * runs tests one at a time, so the process-wide data folder variable set by one test cannot change
 * under another.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Dravarel.Todo.Application.Data;
using Dravarel.Todo.Avalonia.Models;
using Dravarel.Todo.Avalonia.Services;
using Microsoft.EntityFrameworkCore;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravarel.Todo.Tests;

/// <summary>
/// The real EmbeddedWebServerService on a free 127.0.0.1 port, over a database file in a new
/// temporary folder that does not exist yet.
/// </summary>
internal sealed class RunningServer : IAsyncDisposable
{
    private readonly EmbeddedWebServerService _service;

    private RunningServer(AppSettings settings, string databasePath)
    {
        Settings = settings;
        DatabasePath = databasePath;
        _service = new EmbeddedWebServerService(settings);
        Client = new HttpClient { BaseAddress = new Uri(settings.WebServer.HostUrl) };
    }

    public AppSettings Settings { get; }
    public string DatabasePath { get; }
    public HttpClient Client { get; }

    public static async Task<RunningServer> StartAsync(bool isUsingStatic = true)
    {
        // Port 0 lets the OS pick a free port. The listener is stopped at once so the server can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // Each server gets a new Guid folder, so tests never share a database.
        var databasePath = Path.Combine(Path.GetTempPath(), "dravarel-tests", Guid.NewGuid().ToString("N"), "data", "todo.db");
        var settings = new AppSettings();
        settings.WebServer.HostUrl = $"http://127.0.0.1:{port}";
        settings.WebServer.ConnectionString = $"Data Source={databasePath}";
        settings.WebServer.IsUsingStatic = isUsingStatic;

        var server = new RunningServer(settings, databasePath);
        await server._service.StartAsync();
        return server;
    }

    /// <summary>
    /// Opens its own context, independent of the server's, on the same database file.
    /// </summary>
    public TodoDbContext CreateDbContext() =>
        new(new DbContextOptionsBuilder<TodoDbContext>().UseSqlite(Settings.WebServer.ConnectionString).Options);

    public async Task<(HttpStatusCode Status, JsonNode? Body)> SendAsync(HttpMethod method, string path, object? body = null, string? token = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
        }
        if (token is not null)
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        using var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body becomes null instead of failing in JSON parsing.
        return (response.StatusCode, string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text));
    }

    /// <summary>
    /// The client is disposed first, then the server is stopped.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await _service.StopAsync();
    }
}
