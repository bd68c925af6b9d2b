/*
 * Drives the embedded web server over HTTP to check the cloud-sync API: bootstrapping the first
 * admin, logging in with a Guid bearer token, stepping up with the password, setting the security
 * policy and syncing tasks. Each test starts its own server over a fresh database file. Some tests
 * reach past the API with a direct context to plant rows or age a session.
 * AdminWithSyncAllowedAsync puts the server into the state most tests need, and AssertErrorAsync
 * checks both the status and the JSON code of a refusal.
 */
using System.Net;
using Dravarel.Todo.Application.CloudSync.Auth;
using Dravarel.Todo.Core.Entities;
using Microsoft.AspNetCore.Identity;

namespace Dravarel.Todo.Tests;

public class CloudSyncTests
{
    private const string Password = "s3cret!";

    [Fact]
    public async Task Flow_BootstrapLoginStepUpAllowSyncSyncAndRead()
    {
        await using var server = await RunningServer.StartAsync();

        // The padded name " admin " still lets "admin" log in below, so bootstrap stores the name
        // trimmed.
        var (bootstrapStatus, _) = await server.SendAsync(HttpMethod.Post, "/auth/bootstrap", new { userName = " admin ", password = Password });
        Assert.Equal(HttpStatusCode.OK, bootstrapStatus);

        var (loginStatus, login) = await server.SendAsync(HttpMethod.Post, "/auth/login", new { userName = "admin", password = Password });
        Assert.Equal(HttpStatusCode.OK, loginStatus);
        // The access token is a Guid string, and later tests use it as the UserSessions key.
        var token = (string)login!["accessToken"]!;
        Assert.True(Guid.TryParse(token, out _));
        Assert.Equal("admin", (string?)login["role"]);
        Assert.Contains("sync:write", login["permissions"]!.AsArray().Select(p => (string?)p));

        // Step-up needs the password again plus a bearer token, and it opens a window that ends at
        // stepUpExpiresAtUtc.
        var (stepUpStatus, stepUp) = await server.SendAsync(HttpMethod.Post, "/auth/step-up", new { password = Password }, token);
        Assert.Equal(HttpStatusCode.OK, stepUpStatus);
        Assert.True((DateTime)stepUp!["stepUpExpiresAtUtc"]! > DateTime.UtcNow);

        // Changing the policy needs a recent step-up, and allowSync true is what lets /sync
        // through.
        var (policyStatus, _) = await server.SendAsync(HttpMethod.Put, "/security/policy", new { allowPersist = false, allowSync = true }, token);
        Assert.Equal(HttpStatusCode.OK, policyStatus);

        // Three new tasks are sent without ids. The reply lists the user's tasks, so each title
        // can be mapped to the id the server gave it.
        var (_, first) = await server.SendAsync(HttpMethod.Post, "/sync", new { upserts = new object[] { new { title = "one" }, new { title = "two" }, new { title = "three" } } }, token);
        var ids = first!["tasks"]!.AsArray().ToDictionary(t => (string)t!["title"]!, t => (int)t!["id"]!);

        // One sync mixes an edit, a create and a delete: "one" is edited by id and marked
        // complete, "four" is created under "three" with priority 2, and "two" is deleted.
        var (syncStatus, _) = await server.SendAsync(HttpMethod.Post, "/sync", new
        {
            upserts = new object[] { new { id = ids["one"], title = " one, edited ", isCompleted = true }, new { title = "four", priority = 2, parentTaskId = ids["three"] } },
            deletes = new[] { ids["two"] }
        }, token);
        Assert.Equal(HttpStatusCode.OK, syncStatus);

        var (tasksStatus, tasks) = await server.SendAsync(HttpMethod.Get, "/tasks", token: token);
        Assert.Equal(HttpStatusCode.OK, tasksStatus);
        var list = tasks!.AsArray();
        // The list comes back as four, three, one, which is descending id here, with "two" gone
        // and the edited title trimmed.
        Assert.Equal(["four", "three", "one, edited"], list.Select(t => (string)t!["title"]!));
        Assert.True((bool)list[2]!["isCompleted"]!);
        Assert.Equal(ids["one"], (int)list[2]!["id"]!);
        Assert.Equal(2, (int)list[0]!["priority"]!);
        Assert.Equal(ids["three"], (int?)list[0]!["parentTaskId"]);

        var (_, policy) = await server.SendAsync(HttpMethod.Get, "/security/policy", token: token);
        Assert.False((bool)policy!["allowPersist"]!);
        Assert.True((bool)policy["allowSync"]!);
        // The policy also reports which permissions need a second factor: sync:write and
        // policy:write.
        Assert.Equal(["sync:write", "policy:write"], policy["requireSecondFactorFor"]!.AsArray().Select(p => (string)p!));
    }

    [Fact]
    public async Task Bootstrap_AndLogin_Rules()
    {
        // The API is served here with the static site turned off.
        await using var server = await RunningServer.StartAsync(isUsingStatic: false);

        // A bootstrap with no password gives 400 with code BAD_REQUEST.
        await AssertErrorAsync(HttpStatusCode.BadRequest, "BAD_REQUEST", server.SendAsync(HttpMethod.Post, "/auth/bootstrap", new { userName = "admin" }));

        await using (var db = server.CreateDbContext())
        {
            // A user with role "local" is planted straight into the database. It does not block
            // bootstrap, while the admin that bootstrap creates does block a second bootstrap with
            // 403.
            var local = new UserEntity { Id = Guid.NewGuid(), UserName = "desk", Role = "local" };
            local.PasswordHash = new PasswordHasher<UserEntity>().HashPassword(local, Password);
            db.Users.Add(local);
            await db.SaveChangesAsync();
        }

        var (status, _) = await server.SendAsync(HttpMethod.Post, "/auth/bootstrap", new { userName = "admin", password = Password });
        Assert.Equal(HttpStatusCode.OK, status);
        await AssertErrorAsync(HttpStatusCode.Forbidden, "FORBIDDEN", server.SendAsync(HttpMethod.Post, "/auth/bootstrap", new { userName = "other", password = Password }));

        // The "local" user has the right password yet is refused with 401, the same answer admin
        // gets for a wrong password.
        await AssertErrorAsync(HttpStatusCode.Unauthorized, "UNAUTHORIZED", server.SendAsync(HttpMethod.Post, "/auth/login", new { userName = "desk", password = Password }));
        await AssertErrorAsync(HttpStatusCode.Unauthorized, "UNAUTHORIZED", server.SendAsync(HttpMethod.Post, "/auth/login", new { userName = "admin", password = "wrong" }));
    }

    [Fact]
    public async Task Tokens_MissingMalformedExpiredOrPastStepUp_AreRefused()
    {
        await using var server = await RunningServer.StartAsync();
        var token = await AdminWithSyncAllowedAsync(server);

        // A request with no Authorization header and one whose token is not a Guid are both
        // refused with 401.
        await AssertErrorAsync(HttpStatusCode.Unauthorized, "UNAUTHORIZED", server.SendAsync(HttpMethod.Get, "/tasks"));
        await AssertErrorAsync(HttpStatusCode.Unauthorized, "UNAUTHORIZED", server.SendAsync(HttpMethod.Get, "/tasks", token: "not-a-guid"));

        await using (var db = server.CreateDbContext())
        {
            // Ages only the step-up window by writing the session row directly, so the session
            // itself stays valid.
            var session = await db.UserSessions.FindAsync(Guid.Parse(token));
            session!.StepUpExpiresAtUtc = DateTime.UtcNow.AddSeconds(-1);
            await db.SaveChangesAsync();
        }
        // Reads still pass, but /sync now needs a new step-up and answers 403
        // SECOND_FACTOR_REQUIRED rather than 401.
        var (readStatus, _) = await server.SendAsync(HttpMethod.Get, "/tasks", token: token);
        Assert.Equal(HttpStatusCode.OK, readStatus);
        await AssertErrorAsync(HttpStatusCode.Forbidden, "SECOND_FACTOR_REQUIRED", server.SendAsync(HttpMethod.Post, "/sync", new { }, token));

        await using (var db = server.CreateDbContext())
        {
            var session = await db.UserSessions.FindAsync(Guid.Parse(token));
            // Now the session itself has expired, so every call with this token is 401.
            session!.ExpiresAtUtc = DateTime.UtcNow.AddSeconds(-1);
            await db.SaveChangesAsync();
        }
        await AssertErrorAsync(HttpStatusCode.Unauthorized, "UNAUTHORIZED", server.SendAsync(HttpMethod.Get, "/tasks", token: token));
    }

    [Fact]
    public async Task Permissions_StepUpAndAllowSyncRules()
    {
        await using var server = await RunningServer.StartAsync();
        var steppedUp = await AdminWithSyncAllowedAsync(server);
        // A second login by the same user opens a fresh session without step-up, so step-up
        // belongs to the session and not to the user.
        var (_, login) = await server.SendAsync(HttpMethod.Post, "/auth/login", new { userName = "admin", password = Password });
        var fresh = (string)login!["accessToken"]!;

        await AssertErrorAsync(HttpStatusCode.Forbidden, "SECOND_FACTOR_REQUIRED", server.SendAsync(HttpMethod.Post, "/sync", new { }, fresh));
        await AssertErrorAsync(HttpStatusCode.Forbidden, "SECOND_FACTOR_REQUIRED", server.SendAsync(HttpMethod.Put, "/security/policy", new { allowPersist = true, allowSync = true }, fresh));

        var (syncStatus, _) = await server.SendAsync(HttpMethod.Post, "/sync", new { }, steppedUp);
        Assert.Equal(HttpStatusCode.OK, syncStatus);
        // The stepped-up session can still turn sync off. After that /sync answers 403 FORBIDDEN,
        // because step-up is satisfied and it is the policy that refuses.
        await server.SendAsync(HttpMethod.Put, "/security/policy", new { allowPersist = true, allowSync = false }, steppedUp);
        await AssertErrorAsync(HttpStatusCode.Forbidden, "FORBIDDEN", server.SendAsync(HttpMethod.Post, "/sync", new { }, steppedUp));

        var mapper = new DefaultRolePermissionMapper();
        // "admin" gets all six permissions while "Admin" gets only four, so role names are matched
        // case-sensitively. "readonly" lacks tasks:write and "nosync" lacks sync:write.
        Assert.Equal(["tasks:read", "tasks:write", "sync:write", "policy:read", "policy:write", "users:manage"], mapper.GetPermissions("admin"));
        Assert.Equal(["tasks:read", "policy:read"], mapper.GetPermissions("readonly"));
        Assert.Equal(["tasks:read", "tasks:write", "policy:read"], mapper.GetPermissions("nosync"));
        Assert.Equal(["tasks:read", "tasks:write", "sync:write", "policy:read"], mapper.GetPermissions("Admin"));
    }

    [Fact]
    public async Task Sync_DropsBlankTitles_IgnoresDuplicateAndForeignDeletes_NeverEditsOrLinksUnderAnotherUsersTask()
    {
        await using var server = await RunningServer.StartAsync();
        var token = await AdminWithSyncAllowedAsync(server);

        // A task owned by a random other user, inserted directly.
        var foreign = new TaskEntity { Title = "theirs", UserId = Guid.NewGuid(), CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        await using (var db = server.CreateDbContext())
        {
            db.Tasks.Add(foreign);
            await db.SaveChangesAsync();
        }

        // The whitespace-only title is dropped, so only "mine" comes back.
        var (_, first) = await server.SendAsync(HttpMethod.Post, "/sync", new { upserts = new object[] { new { title = "mine" }, new { title = "   " } } }, token);
        var mine = first!["tasks"]!.AsArray().Single();
        var mineId = (int)mine!["id"]!;

        // Tries to edit the foreign task by its id and to hang a child under it. The deletes
        // repeat mineId and include the foreign id and 9999, and none of them may fail the call.
        var (status, second) = await server.SendAsync(HttpMethod.Post, "/sync", new
        {
            upserts = new object[] { new { id = foreign.Id, title = "hijack" }, new { title = "child", parentTaskId = foreign.Id } },
            deletes = new[] { mineId, mineId, foreign.Id, 9999 }
        }, token);
        Assert.Equal(HttpStatusCode.OK, status);
        var tasks = second!["tasks"]!.AsArray();
        // "mine" is gone and the foreign task is not listed. The edit aimed at the foreign id
        // created a new task instead.
        Assert.Equal(["child", "hijack"], tasks.Select(t => (string)t!["title"]!).Order());
        Assert.NotEqual(foreign.Id, (int)tasks.Single(t => (string?)t!["title"] == "hijack")!["id"]!);
        // The child was stored with its link to the foreign parent removed.
        Assert.Null(tasks.Single(t => (string?)t!["title"] == "child")!["parentTaskId"]);

        await using (var db = server.CreateDbContext())
        {
            // The foreign row keeps its title and its owner.
            var stored = await db.Tasks.FindAsync(foreign.Id);
            Assert.Equal(("theirs", foreign.UserId), (stored!.Title, stored.UserId));
        }
    }

    /// <summary>
    /// Bootstraps and logs in the admin, steps up and allows sync; returns the session's token.
    /// </summary>
    private static async Task<string> AdminWithSyncAllowedAsync(RunningServer server)
    {
        await server.SendAsync(HttpMethod.Post, "/auth/bootstrap", new { userName = "admin", password = Password });
        var (_, login) = await server.SendAsync(HttpMethod.Post, "/auth/login", new { userName = "admin", password = Password });
        var token = (string)login!["accessToken"]!;
        await server.SendAsync(HttpMethod.Post, "/auth/step-up", new { password = Password }, token);
        var (status, _) = await server.SendAsync(HttpMethod.Put, "/security/policy", new { allowPersist = true, allowSync = true }, token);
        Assert.Equal(HttpStatusCode.OK, status);
        return token;
    }

    /// <summary>
    /// Takes the call unawaited so each refusal check stays on one line. The body must be JSON with
    /// a code field.
    /// </summary>
    private static async Task AssertErrorAsync(HttpStatusCode expectedStatus, string expectedCode, Task<(HttpStatusCode Status, System.Text.Json.Nodes.JsonNode? Body)> call)
    {
        var (status, body) = await call;
        Assert.Equal(expectedStatus, status);
        Assert.Equal(expectedCode, (string?)body!["code"]);
    }
}
