/*
 * Deletes old rows from two SQLite tables through IDapper: restriction-validation log rows never
 * used for a notification, and log events past the retention window. Both deletions go through
 * DeleteAsync. DeleteAsync returns StatusId 1 and the deleted-row count on success, or StatusId -1
 * and the exception chain on failure. DeletePreviousLogsAsync creates the LogEvents table first,
 * so that a fresh database has a table to delete from.
 */
using Application.Dtos;
using Application.LogsCleanUp;
using Infrastructure.Shared.DapperHelper;
using Infrastructure.Shared.Helpers;

namespace Infrastructure.Persistence.Services
{
    public class CleanEventLogs : ICleanEventLogs
    {
        /// <summary>Log events older than this many days are deleted.</summary>
        public const int LogEventsRetentionDays = 90;

        /// <summary>The log-event table of the DMPSLOGEVENTS database.</summary>
        public const string LogEventsTableSchema =
            "CREATE TABLE IF NOT EXISTS LogEvents (Id INTEGER PRIMARY KEY AUTOINCREMENT, TimeStamp TEXT NOT NULL, Level TEXT, Message TEXT, Exception TEXT)";

        private readonly IDapper _dapper;

        public CleanEventLogs(IDapper dapper)
        {
            _dapper = dapper;
        }

        /// <summary>
        /// Deletes restriction-validation log rows never used for a notification and older than
        /// today.
        /// </summary>
        public Task<MessageClass> DeleteCollectionRestrictionValidationLogsAsync(string connectionString)
        {
            // DateTime.Today is local midnight, so rows created today are kept at any hour. IFNULL
            // makes a NULL UseForNotification count as not used.
            return DeleteAsync("collection restriction validation log",
                "DELETE FROM CollectionRestrictionValidationLogs WHERE IFNULL(UseForNotification, 0) = 0 AND CreatedDate < @Before",
                new { Before = DateTime.Today }, connectionString);
        }

        public async Task<MessageClass> DeletePreviousLogsAsync(string connectionString)
        {
            // Runs outside DeleteAsync's try, so a failure creating the table is thrown to the
            // caller rather than turned into StatusId -1.
            await _dapper.ExecuteAsync(LogEventsTableSchema, null, connectionString);
            // The cut-off is the current local time minus 90 days. A run at 14:00 keeps events
            // from 14:00 ninety days earlier onward.
            return await DeleteAsync("log event", "DELETE FROM LogEvents WHERE TimeStamp < @Before",
                new { Before = DateTime.Now.AddDays(-LogEventsRetentionDays) }, connectionString);
        }

        private async Task<MessageClass> DeleteAsync(string rowName, string sql, object param, string connectionString)
        {
            try
            {
                // ExecuteAsync returns the number of rows the DELETE affected; zero is still
                // reported with StatusId 1.
                var count = await _dapper.ExecuteAsync(sql, param, connectionString);
                return new MessageClass { StatusId = 1, StatusMessage = $"{count} {rowName} row(s) deleted" };
            }
            catch (Exception ex)
            {
                return new MessageClass { StatusId = -1, StatusMessage = ex.Output() };
            }
        }
    }
}
