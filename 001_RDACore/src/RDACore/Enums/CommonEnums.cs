/*
 * Log severity levels; TransferClient passes Error when a request throws.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public enum LogTypeEnum
    {
        Info = 0,
        Warning = 1,
        Error = 2
    }
}
