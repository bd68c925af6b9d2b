/*
 * Integration tests that start a fresh server for each test, send real HTTP requests, and check
 * the JSON envelope's success, result and errors fields. The first test walks one parent and one
 * child task through create, toggle, filtered listing, update and delete. The second checks how
 * invalid input maps to status codes. The third opens the server's SQLite file directly to check
 * its migrations and settings.
 */
using System.Net;
using Microsoft.Data.Sqlite;

namespace Dravarel.Todo.Tests;

public class TaskApiTests
{
    [Fact]
    public async Task TaskApi_CreatesListsUpdatesTogglesAndDeletes()
    {
        await using var server = await RunningServer.StartAsync();

        // The padded title should come back trimmed, and the priority sent as the string "High"
        // should come back as the number 2.
        var (status, created) = await server.SendAsync(HttpMethod.Post, "/api/task", new { title = "  买牛奶  ", priority = "High" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True((bool)created!["success"]!);
        var parentId = (int)created["result"]!["id"]!;
        Assert.Equal("买牛奶", (string?)created["result"]!["title"]);
        Assert.Equal(2, (int)created["result"]!["priority"]!);

        // Linking to the parent through parentTaskId is what lets the subtasks query below find
        // this child.
        var (_, child) = await server.SendAsync(HttpMethod.Post, "/api/task", new { title = "全脂", parentTaskId = parentId });
        var childId = (int)child!["result"]!["id"]!;

        // Toggling only the child makes it the single completed task, while the parent stays
        // active.
        var (_, toggled) = await server.SendAsync(HttpMethod.Patch, $"/api/task/{childId}/toggle");
        Assert.True((bool)toggled!["result"]!["isCompleted"]!);

        // Arrays are compared in order, so these checks also rely on the listings returning tasks
        // in creation order.
        Assert.Equal([parentId, childId], await IdsAsync(server, "/api/task/all"));
        Assert.Equal([parentId], await IdsAsync(server, "/api/task/active"));
        Assert.Equal([childId], await IdsAsync(server, "/api/task/completed"));
        Assert.Equal([childId], await IdsAsync(server, $"/api/task/{parentId}/subtasks"));

        var (_, byId) = await server.SendAsync(HttpMethod.Get, $"/api/task/{childId}");
        Assert.Equal(parentId, (int?)byId!["result"]!["parentTaskId"]);
        // The creation time is kept so the update below can be checked not to change it.
        var createdAt = (DateTime)byId["result"]!["createdAt"]!;

        // The body has no parentTaskId, and the result's parent link is expected to be null
        // afterwards.
        var (_, updated) = await server.SendAsync(HttpMethod.Put, "/api/task", new { id = childId, title = "脱脂", isCompleted = false });
        Assert.Equal("脱脂", (string?)updated!["result"]!["title"]);
        Assert.Equal(createdAt, (DateTime)updated["result"]!["createdAt"]!);
        // Using >= allows equal timestamps when the update lands within the same clock tick.
        Assert.True((DateTime)updated["result"]!["updatedAt"]! >= createdAt);
        Assert.Null(updated["result"]!["parentTaskId"]);

        var (deleteStatus, deleted) = await server.SendAsync(HttpMethod.Delete, $"/api/task/{childId}");
        Assert.Equal(HttpStatusCode.OK, deleteStatus);
        Assert.True((bool)deleted!["success"]!);
        // A deleted id is still answered, but with a null result; the status is not checked here.
        var (_, missing) = await server.SendAsync(HttpMethod.Get, $"/api/task/{childId}");
        Assert.Null(missing!["result"]);
    }

    [Fact]
    public async Task TaskApi_MapsErrorsToStatusAndEnvelope()
    {
        await using var server = await RunningServer.StartAsync();

        var (blankStatus, blank) = await server.SendAsync(HttpMethod.Post, "/api/task", new { title = "   " });
        Assert.Equal(HttpStatusCode.BadRequest, blankStatus);
        Assert.False((bool)blank!["success"]!);
        Assert.Equal("任务标题不能为空", (string?)blank["errors"]![0]);

        // A fresh database holds no task 999, so this expects NotFound rather than BadRequest.
        var (unknownStatus, unknown) = await server.SendAsync(HttpMethod.Patch, "/api/task/999/toggle");
        Assert.Equal(HttpStatusCode.NotFound, unknownStatus);
        Assert.False((bool)unknown!["success"]!);

        // A non-numeric route id fails conversion and returns BadRequest with the conversion
        // message as its first error.
        var (badIdStatus, badId) = await server.SendAsync(HttpMethod.Patch, "/api/task/abc/toggle");
        Assert.Equal(HttpStatusCode.BadRequest, badIdStatus);
        Assert.Equal("Cannot convert 'abc' to Int32", (string?)badId!["errors"]![0]);
    }

    [Fact]
    public async Task FreshDatabase_GetsItsFolderAndTheMigratedTables()
    {
        await using var server = await RunningServer.StartAsync();

        Assert.True(File.Exists(server.DatabasePath));
        using var connection = new SqliteConnection($"Data Source={server.DatabasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory";
        // ExecuteScalar reads only the first row, so only the first migration's id is checked.
        Assert.EndsWith("_InitialCreate", (string)command.ExecuteScalar()!);
        command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name IN ('Tasks', 'Users', 'UserSessions', 'SecurityPolicies')";
        // SQLite returns count(*) as a 64-bit integer, so the value is unboxed as long.
        Assert.Equal(4L, (long)command.ExecuteScalar()!);
        command.CommandText = "PRAGMA journal_mode";
        Assert.Equal("wal", (string)command.ExecuteScalar()!);
    }

    /// <summary>
    /// Asserts OK, then projects the result array onto task ids in response order.
    /// </summary>
    private static async Task<int[]> IdsAsync(RunningServer server, string path)
    {
        var (status, body) = await server.SendAsync(HttpMethod.Get, path);
        Assert.Equal(HttpStatusCode.OK, status);
        return body!["result"]!.AsArray().Select(t => (int)t!["id"]!).ToArray();
    }
}
