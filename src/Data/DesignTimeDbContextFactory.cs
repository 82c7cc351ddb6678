/*
 * Builds a DatabaseContext for Entity Framework Core design-time tools such as migrations. It
 * reads the connection string from configuration and targets MySQL through Pomelo.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace VelnoFen.Worker.Data;

public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<DatabaseContext>
{
    public DatabaseContext CreateDbContext(string[] args)
    {
        // Sources added later override earlier ones, so environment variables beat
        // appsettings.Development.json, which beats appsettings.json; a missing DBConnection falls
        // back to a local server string.
        var config = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings.Development.json", optional: true)
            .AddEnvironmentVariables()
            .Build();

        var connectionString = config.GetConnectionString("DBConnection")
            ?? "Server=localhost;Database=VelnoFen;User=root;Password=root";

        var optionsBuilder = new DbContextOptionsBuilder<DatabaseContext>();
        // The fixed server version means no connection is needed to detect one; migrations are
        // taken from this assembly and tracked in their own history table.
        optionsBuilder.UseMySql(connectionString, ServerVersion, options =>
        {
            options.MigrationsAssembly("VelnoFen.Worker");
            options.MigrationsHistoryTable("__notification_dispatcher_efmigrationshistory");
        });

        return new DatabaseContext(optionsBuilder.Options);
    }

    internal static readonly MySqlServerVersion ServerVersion = new(new Version(8, 0, 36));
}
