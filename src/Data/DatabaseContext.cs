/*
 * Entity Framework Core context that exposes the notification templates table. Model building sets
 * every foreign key to NoAction, so deleting a referenced row does not cascade to its dependents.
 */
using Microsoft.EntityFrameworkCore;
using VelnoFen.Worker.Entities.Models;

namespace VelnoFen.Worker.Data;

public class DatabaseContext : DbContext
{
    public DbSet<NotificationTemplatesDbo> NotificationTemplates { get; set; }

    public DatabaseContext()
    {
    }

    public DatabaseContext(DbContextOptions<DatabaseContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        foreach (var fk in modelBuilder.Model.GetEntityTypes()
            .SelectMany(e => e.GetForeignKeys()))
            fk.DeleteBehavior = DeleteBehavior.NoAction;
    }
}
