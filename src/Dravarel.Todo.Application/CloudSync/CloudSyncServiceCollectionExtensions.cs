/*
 * Registers the cloud sync services and sets up session-based authentication plus one
 * authorization policy per permission. The session handler is the default scheme, so it runs for
 * every request and fills HttpContext.User with the claims that the endpoint handlers read.
 */
using Dravarel.Todo.Application.CloudSync.Auth;
using Dravarel.Todo.Application.CloudSync.Services;
using Dravarel.Todo.Core.Entities;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace Dravarel.Todo.Application.CloudSync;

public static class CloudSyncServiceCollectionExtensions
{
    public static IServiceCollection AddCloudSyncServer(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        // The mapper is one instance shared by all requests, while the hasher and the three
        // services are scoped, giving one instance per request.
        services.AddSingleton<IRolePermissionMapper, DefaultRolePermissionMapper>();
        services.AddScoped<IPasswordHasher<UserEntity>, PasswordHasher<UserEntity>>();
        services.AddScoped<CloudAuthService>();
        services.AddScoped<CloudTaskSyncService>();
        services.AddScoped<SecurityPolicyService>();

        services
            .AddAuthentication(SessionAuthenticationDefaults.Scheme)
            .AddScheme<AuthenticationSchemeOptions, SessionAuthenticationHandler>(SessionAuthenticationDefaults.Scheme, _ => { });

        services.AddAuthorization(options =>
        {
            // Each policy is named by the same string as the permission claim value it requires,
            // so the policy name and the required value are always identical.
            options.AddPolicy(CloudPermissions.TasksRead, p => p.RequireClaim(CloudClaims.Permission, CloudPermissions.TasksRead));
            options.AddPolicy(CloudPermissions.TasksWrite, p => p.RequireClaim(CloudClaims.Permission, CloudPermissions.TasksWrite));
            options.AddPolicy(CloudPermissions.SyncWrite, p => p.RequireClaim(CloudClaims.Permission, CloudPermissions.SyncWrite));
            options.AddPolicy(CloudPermissions.PolicyRead, p => p.RequireClaim(CloudClaims.Permission, CloudPermissions.PolicyRead));
            options.AddPolicy(CloudPermissions.PolicyWrite, p => p.RequireClaim(CloudClaims.Permission, CloudPermissions.PolicyWrite));
            options.AddPolicy(CloudPermissions.UsersManage, p => p.RequireClaim(CloudClaims.Permission, CloudPermissions.UsersManage));
        });

        return services;
    }
}
