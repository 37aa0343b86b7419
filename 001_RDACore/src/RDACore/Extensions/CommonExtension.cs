/*
 * Treats a null sequence as empty, so callers need no separate null check.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    internal static class CommonExtension
    {
        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
