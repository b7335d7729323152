// Stand-in for the SQL Server provider's UseSqlServer: the context runs on SQLite instead, with
// the connection string read as a SQLite one (for example "Data Source=feeds.db").
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.EntityFrameworkCore;

public static class SqlServerDbContextOptionsExtensions
{
    public static DbContextOptionsBuilder UseSqlServer(
        this DbContextOptionsBuilder optionsBuilder,
        string? connectionString,
        Action<SqlServerDbContextOptionsBuilder>? sqlServerOptionsAction = null) =>
        optionsBuilder.UseSqlite(connectionString,
            sqlite => sqlServerOptionsAction?.Invoke(new SqlServerDbContextOptionsBuilder(sqlite)));
}
