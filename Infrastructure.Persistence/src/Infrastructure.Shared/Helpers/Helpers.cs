/*
 * Small shared helpers. SHA-512 hashing to lower-case hex, null-to-empty string conversion,
 * flattening an exception chain into one message, selecting items with repeated keys, and mapping
 * ErrorCodeEnum values to status codes and descriptions. CollectionErrorCodes is the single table
 * of those codes. The services and EntityManagerAsync read it through GetErrorCode. Output is used
 * by the services to put exception text into their results.
 */
using System.Security.Cryptography;
using System.Text;
using Application.Enums;

namespace Infrastructure.Shared.Helpers
{
    public static class HashValuesExtention
    {
        /// <summary>Lower-case hex of the SHA-512 of the UTF-8 text.</summary>
        public static string CreateSHA512(string value)
        {
            // SHA-512 yields 64 bytes, so the result is always 128 hex characters. A null value
            // throws from GetBytes.
            return Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        }
    }

    public static class SessionNullChecker
    {
        public static string ObjectToString(object value)
        {
            // Null becomes the empty string; any other value uses its own ToString.
            return value?.ToString() ?? string.Empty;
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>The exception's message followed by the messages of its inner exceptions.</summary>
        public static string Output(this Exception exception)
        {
            var messages = new List<string>();
            // Walks the chain from the outermost exception inward: an outer "A" wrapping an inner
            // "B" gives "A --> B".
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                messages.Add(ex.Message);
            }
            return string.Join(" --> ", messages);
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>Every item whose key occurs more than once.</summary>
        public static IEnumerable<T> Duplicates<T, TKey>(this IEnumerable<T> source, Func<T, TKey> key)
        {
            // Every occurrence is returned, the first one included, with items grouped by key in
            // first-seen order. Keys 1, 2, 1, 3 yield the two items with key 1.
            return source.GroupBy(key).Where(g => g.Count() > 1).SelectMany(g => g);
        }
    }

    public class ErrorCode
    {
        public string StatusCode { get; set; }
        public string StatusDescription { get; set; }
    }

    public static class CollectionErrorCodes
    {
        /// <summary>
        /// GetErrorCode reads this table with the indexer, so an ErrorCodeEnum value missing from
        /// it throws KeyNotFoundException. BankCodeNotUp and Error_111 share a description but have
        /// different codes.
        /// </summary>
        private static readonly Dictionary<ErrorCodeEnum, (string Code, string Description)> Codes = new()
        {
            [ErrorCodeEnum.Success] = ("00", "Successful"),
            [ErrorCodeEnum.InvalidMerchant] = ("101", "Invalid or inactive merchant code"),
            [ErrorCodeEnum.InvalidProvider] = ("102", "Invalid or inactive collection provider code"),
            [ErrorCodeEnum.BankCodeNotUp] = ("103", "Inconsistent payment record(s) count"),
            [ErrorCodeEnum.Duplicate] = ("104", "Duplicate payment record"),
            [ErrorCodeEnum.UnknownCode] = ("105", "Unknown agency, revenue, bank or branch code"),
            [ErrorCodeEnum.RestrictedPayment] = ("106", "Payment code and amount are required for this provider"),
            [ErrorCodeEnum.Error_109] = ("109", "Payment notification error"),
            [ErrorCodeEnum.Error_111] = ("111", "Inconsistent payment record(s) count")
        };

        /// <summary>A new ErrorCode on each call, so callers may overwrite it.</summary>
        public static ErrorCode GetErrorCode(ErrorCodeEnum errorCode)
        {
            // For example, Duplicate gives StatusCode "104" and description "Duplicate payment
            // record".
            var (code, description) = Codes[errorCode];
            return new ErrorCode { StatusCode = code, StatusDescription = description };
        }
    }
}
