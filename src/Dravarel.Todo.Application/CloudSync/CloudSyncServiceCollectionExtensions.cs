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
        services.AddSingleton<IRolePermissionMapper, DefaultRolePermissionMapper>();
        services.AddScoped<IPasswordHasher<UserEntity>, PasswordHasher<UserEntity>>();
        services.AddScoped<CloudAuthService>();
        services.AddScoped<CloudTaskSyncService>();
        services.AddScoped<SecurityPolicyService>();

        services
            .AddAuthentication("CloudSession")
            .AddScheme<AuthenticationSchemeOptions, SessionAuthenticationHandler>("CloudSession", _ => { });

        services.AddAuthorization(options =>
        {
            options.AddPolicy("tasks:read", p => p.RequireClaim("perm", "tasks:read"));
            options.AddPolicy("tasks:write", p => p.RequireClaim("perm", "tasks:write"));
            options.AddPolicy("sync:write", p => p.RequireClaim("perm", "sync:write"));
            options.AddPolicy("policy:read", p => p.RequireClaim("perm", "policy:read"));
            options.AddPolicy("policy:write", p => p.RequireClaim("perm", "policy:write"));
            options.AddPolicy("users:manage", p => p.RequireClaim("perm", "users:manage"));
        });

        return services;
    }
}
