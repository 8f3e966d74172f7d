/*
 * Deletes stored logs. Each call takes the connection string to run against and reports back
 * through MessageClass.
 */
using Application.Dtos;

namespace Application.LogsCleanUp
{
    public interface ICleanEventLogs
    {
        Task<MessageClass> DeleteCollectionRestrictionValidationLogsAsync(string connectionString);
        Task<MessageClass> DeletePreviousLogsAsync(string connectionString);
    }
}
