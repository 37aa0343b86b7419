/*
 * Helpers for platform HTTP calls. They turn a failed reply into a logged SimicasClientException,
 * map values to their positions, tell from a caller's name whether a disconnect skips the re-login
 * prompt, and probe a host over HTTP.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    internal static class SimicasHttpClientExtension
    {
        /// <summary>
        /// Matched as case-insensitive substrings. For example, "DisposeAsync" and "OnLogoutClick"
        /// match, but "Closing" does not contain "Close".
        /// </summary>
        private static readonly string[] CLEAN_UP_CALLERS = { "Close", "Exit", "Dispose", "Logout" };

        public static void ErrorCheck<T>(this SimicasHttpResult<T> result, string path)
        {
            // A 200 reply with a nonzero ErrorCode also throws, for example status 200 with error
            // code 1002.
            if (!result.HttpRequestSuccess)
            {
                LogFileHelper.Instance.WriteRemoteDebugLog(LogTypeEnum.Warning, $"{path} answered {(int)result.Status} [{result.ErrorCode}] {result.Message}");
                throw new SimicasClientException(result.Message, SimicasExceptionTypeEnum.HttpApiError) { ErrorCode = result.ErrorCode };
            }
        }

        /// <summary>
        /// value -> indexes at which it stands
        /// </summary>
        public static Dictionary<int, List<int>> ConvertToMultiIndexValueMap(int[] values)
        {
            // Example: {5, 7, 5} maps 5 to [0, 2] and 7 to [1]. Indexes are added in ascending
            // order.
            var map = new Dictionary<int, List<int>>();
            for (int i = 0; i < values.Length; i++)
            {
                if (!map.TryGetValue(values[i], out var indexes))
                {
                    map[values[i]] = indexes = new List<int>();
                }
                indexes.Add(i);
            }
            return map;
        }

        public static bool IsNotEmpty<T>(this IEnumerable<T> source)
        {
            return !source.IsEmpty();
        }

        /// <summary>
        /// A disconnect from a closing path must not ask the user to log in again
        /// </summary>
        public static bool NeedIgnoreReloginEvent(string caller)
        {
            // A null or empty caller gives false.
            return !string.IsNullOrEmpty(caller) && CLEAN_UP_CALLERS.Any(c => caller.Contains(c, StringComparison.OrdinalIgnoreCase));
        }

        public static async Task<bool> IsNetworkAvailable(string host, int timeoutSeconds, uint count)
        {
            // The timeout limits each attempt, so the worst case is about count × (timeout + 1
            // second). A count of 0 returns false without sending any request.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            for (uint i = 0; i < count; i++)
            {
                try
                {
                    // Any answer counts, even 404 or 500, because GetAsync throws only when no
                    // response arrives, a timeout included.
                    using var response = await client.GetAsync(host);
                    return true;
                }
                catch (Exception e)
                {
                    LogFileHelper.Instance.WriteRemoteDebugLog(LogTypeEnum.Warning, $"{host} not reachable: {e.Message}");
                    await Task.Delay(1000);
                }
            }
            return false;
        }
    }
}
