/*
 * Exposes the four tables as EF Core sets and sends every DateTime property through
 * LenientUtcDateTimeStringConverter, which is why the migration gives the date columns TEXT.
 */
using Dravarel.Todo.Application.Data.Converters;
using Dravarel.Todo.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dravarel.Todo.Application.Data;

public class TodoDbContext : DbContext
{
    public TodoDbContext(DbContextOptions<TodoDbContext> options)
        : base(options)
    {
    }

    public DbSet<TaskEntity> Tasks => Set<TaskEntity>();
    public DbSet<UserEntity> Users => Set<UserEntity>();
    public DbSet<UserSessionEntity> UserSessions => Set<UserSessionEntity>();
    public DbSet<SecurityPolicyEntity> SecurityPolicies => Set<SecurityPolicyEntity>();

    /// <summary>
    /// Every DateTime is stored as UTC ISO-8601 text and read back leniently.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Set once as a convention per type, so any entity with DateTime properties picks up the
        // conversion without mapping each property.
        configurationBuilder.Properties<DateTime>().HaveConversion<LenientUtcDateTimeStringConverter>();
    }
}
