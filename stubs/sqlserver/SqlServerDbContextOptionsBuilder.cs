// Stand-in for the SQL Server provider's options builder: each option is passed to SQLite's.
namespace Microsoft.EntityFrameworkCore.Infrastructure;

public class SqlServerDbContextOptionsBuilder(SqliteDbContextOptionsBuilder sqlite)
{
    public SqlServerDbContextOptionsBuilder MigrationsAssembly(string? assemblyName)
    {
        sqlite.MigrationsAssembly(assemblyName);
        return this;
    }
}
