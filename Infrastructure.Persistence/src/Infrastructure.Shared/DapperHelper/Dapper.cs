/*
 * Runs one SQL command with Dapper on a new SQLite connection per call and returns the
 * affected-row count. The connection is disposed when the call ends.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace Infrastructure.Shared.DapperHelper
{
    public interface IDapper
    {
        Task<int> ExecuteAsync(string sql, object param, string connectionString);
    }

    public class SqliteDapper : IDapper
    {
        public async Task<int> ExecuteAsync(string sql, object param, string connectionString)
        {
            await using var connection = new SqliteConnection(connectionString);
            return await connection.ExecuteAsync(sql, param);
        }
    }
}
