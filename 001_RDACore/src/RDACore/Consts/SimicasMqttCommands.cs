/*
 * Builds JSON commands with a new id, the given type and the Unix time in milliseconds, built anew
 * on each property read.
 */
using System.Text.Json;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    internal static class SimicasMqttCommands
    {
        /// <summary>
        /// Starts at the tick count. Interlocked.Increment keeps ids distinct across threads and
        /// wraps past uint.MaxValue to zero.
        /// </summary>
        private static uint lastCommandId = (uint)Environment.TickCount;

        public static string VpnStatusCommand => Command("1");

        public static string DeviceVpnCloseCommand => Command("2");

        private static string Command(string commandType)
        {
            return JsonSerializer.Serialize(new
            {
                commandId = Interlocked.Increment(ref lastCommandId),
                commandType,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }
    }
}
