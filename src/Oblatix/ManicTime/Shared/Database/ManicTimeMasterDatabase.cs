using System.Data;
using Microsoft.Data.SqlClient;

namespace Oblatix.ManicTime.Shared.Database;

/// <summary>
/// An open connection to the SQL Server master database, closed when disposed. The start sets
/// <see cref="ConnectionString"/> from configuration (ConnectionStrings:ManicTimeMaster).
/// </summary>
public sealed class ManicTimeMasterDatabase : IAsyncDisposable
{
    private readonly SqlConnection _connection;

    private ManicTimeMasterDatabase(SqlConnection connection)
    {
        _connection = connection;
    }

    public static string? ConnectionString { get; set; }

    public IDbConnection Connection => _connection;

    public static ManicTimeMasterDatabase CreateContext()
    {
        var connection = new SqlConnection(ConnectionString);
        connection.Open();
        return new ManicTimeMasterDatabase(connection);
    }

    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}
