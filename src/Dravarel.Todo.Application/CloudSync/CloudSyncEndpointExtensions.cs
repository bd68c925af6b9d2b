/*
 * Exposes the cloud sync HTTP API: auth, task read, sync and security policy routes, each served
 * by a private static handler that gets its services and request body by parameter binding. Every
 * route is mapped with AllowAnonymous, so access is decided inside the handlers from the claims
 * the session authentication handler placed on HttpContext.User. Protected handlers check in a
 * fixed order: a missing user id gives 401, a missing permission claim gives 403, and for writes a
 * missing step-up gives a second-factor error before any service call. Login issues the session
 * token, and step-up then raises that session for five minutes.
 */
using Dravarel.Todo.Application.CloudSync.Auth;
using Dravarel.Todo.Application.CloudSync.Models;
using Dravarel.Todo.Application.CloudSync.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Dravarel.Todo.Application.CloudSync;

public static class CloudSyncEndpointExtensions
{
    public static WebApplication MapCloudSyncEndpoints(this WebApplication app)
    {
        var authGroup = app.MapGroup("/auth").WithTags("CloudSync - Auth");

        // Bootstrap and login need no prior session; step-up is also anonymous at routing level
        // but turns away callers whose claims carry no session id.
        authGroup.MapPost("/bootstrap", BootstrapAdminAsync).AllowAnonymous();
        authGroup.MapPost("/login", LoginAsync).AllowAnonymous();
        authGroup.MapPost("/step-up", StepUpAsync).AllowAnonymous();

        var tasksGroup = app.MapGroup("/tasks").WithTags("CloudSync - Tasks");

        tasksGroup.MapGet("/", GetTasksAsync).AllowAnonymous();

        var syncGroup = app.MapGroup("/sync").WithTags("CloudSync - Sync");
        syncGroup.MapPost("/", SyncAsync).AllowAnonymous();

        var securityGroup = app.MapGroup("/security").WithTags("CloudSync - Security");
        securityGroup.MapGet("/policy", GetPolicyAsync).AllowAnonymous();
        securityGroup.MapPut("/policy", UpdatePolicyAsync).AllowAnonymous();

        return app;
    }

    /// <summary>
    /// Blank names or passwords get 400 here; the service refuses the same cases with false, which
    /// would surface as 403 instead.
    /// </summary>
    private static async Task<IResult> BootstrapAdminAsync(BootstrapAdminRequest request, CloudAuthService authService, CancellationToken cancellationToken)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrWhiteSpace(request.Password))
        {
            return CloudApiErrors.BadRequest("UserName and Password are required.");
        }

        // False covers every refusal from the service, including a database that already holds a
        // non-local user or a same-named account, so all of them map to one 403.
        if (!await authService.BootstrapAdminAsync(request.UserName, request.Password, cancellationToken))
        {
            return CloudApiErrors.Forbidden("Bootstrap is not allowed (already initialized or invalid input).");
        }

        return Results.Ok();
    }

    private static async Task<IResult> LoginAsync(LoginRequest request, CloudAuthService authService, CancellationToken cancellationToken)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrWhiteSpace(request.Password))
        {
            return CloudApiErrors.BadRequest("UserName and Password are required.");
        }

        // Sessions last seven days from login; null covers unknown users, accounts with role local
        // and wrong passwords alike, so the caller cannot tell them apart.
        var response = await authService.LoginAsync(request.UserName, request.Password, TimeSpan.FromDays(7), cancellationToken);
        if (response == null)
        {
            return CloudApiErrors.Unauthorized("Invalid credentials.");
        }

        return Results.Json(response);
    }

    private static async Task<IResult> StepUpAsync(
        StepUpRequest request,
        CloudAuthService authService,
        HttpContext httpContext,
        CancellationToken cancellationToken)
    {
        // The session id comes from the authenticated token, so step-up raises only the session
        // the request was sent with; this check runs before body validation, so an unauthenticated
        // call with an empty body gets 401, not 400.
        var sessionId = httpContext.User.GetSessionId();
        if (sessionId == null)
        {
            return CloudApiErrors.Unauthorized("Unauthorized.");
        }

        if (request == null || string.IsNullOrWhiteSpace(request.Password))
        {
            return CloudApiErrors.BadRequest("Password is required.");
        }

        // The five-minute window is stored on the session, and SyncAsync and UpdatePolicyAsync
        // pass their HasStepUp check only while it lasts.
        var stepUpExpiresAt = await authService.StepUpAsync(sessionId.Value, request.Password, TimeSpan.FromMinutes(5), cancellationToken);
        if (stepUpExpiresAt == null)
        {
            return CloudApiErrors.Unauthorized("Invalid credentials or session expired.");
        }

        return Results.Json(new StepUpResponse { StepUpExpiresAtUtc = stepUpExpiresAt.Value });
    }

    private static async Task<IResult> GetTasksAsync(
        CloudTaskSyncService taskService,
        HttpContext httpContext,
        CancellationToken cancellationToken)
    {
        var userId = httpContext.User.GetUserId();
        if (userId == null)
        {
            return CloudApiErrors.Unauthorized("Unauthorized.");
        }

        if (!httpContext.User.HasPermission(CloudPermissions.TasksRead))
        {
            return CloudApiErrors.Forbidden("Forbidden.");
        }

        // The user id given to the service always comes from the claims, never from request data.
        var items = await taskService.GetTasksAsync(userId.Value, cancellationToken);
        return Results.Json(items);
    }

    private static async Task<IResult> SyncAsync(
        SyncRequest request,
        CloudTaskSyncService taskService,
        HttpContext httpContext,
        CancellationToken cancellationToken)
    {
        var userId = httpContext.User.GetUserId();
        if (userId == null)
        {
            return CloudApiErrors.Unauthorized("Unauthorized.");
        }

        if (!httpContext.User.HasPermission(CloudPermissions.SyncWrite))
        {
            return CloudApiErrors.Forbidden("Forbidden.");
        }

        // This check comes after identity and permission, so a user lacking SyncWrite gets 403
        // even when no step-up is active.
        if (!httpContext.User.HasStepUp())
        {
            return CloudApiErrors.SecondFactorRequired("Second factor required.");
        }

        var result = await taskService.SyncAsync(userId.Value, request, cancellationToken);
        return Results.Json(result);
    }

    private static async Task<IResult> GetPolicyAsync(
        SecurityPolicyService policyService,
        HttpContext httpContext,
        CancellationToken cancellationToken)
    {
        var userId = httpContext.User.GetUserId();
        if (userId == null)
        {
            return CloudApiErrors.Unauthorized("Unauthorized.");
        }

        if (!httpContext.User.HasPermission(CloudPermissions.PolicyRead))
        {
            return CloudApiErrors.Forbidden("Forbidden.");
        }

        var policy = await policyService.GetPolicyAsync(userId.Value, cancellationToken);
        return Results.Json(policy);
    }

    private static async Task<IResult> UpdatePolicyAsync(
        UpdateSecurityPolicyRequest request,
        SecurityPolicyService policyService,
        HttpContext httpContext,
        CancellationToken cancellationToken)
    {
        var userId = httpContext.User.GetUserId();
        if (userId == null)
        {
            return CloudApiErrors.Unauthorized("Unauthorized.");
        }

        if (!httpContext.User.HasPermission(CloudPermissions.PolicyWrite))
        {
            return CloudApiErrors.Forbidden("Forbidden.");
        }

        if (!httpContext.User.HasStepUp())
        {
            return CloudApiErrors.SecondFactorRequired("Second factor required.");
        }

        // The service gets the claims user id together with both flags taken straight from the
        // request body.
        var policy = await policyService.UpdatePolicyAsync(
            userId.Value,
            request.AllowPersist,
            request.AllowSync,
            cancellationToken);

        return Results.Json(policy);
    }
}
