/*
 * Outcome handed to callers: success flag, message, optional external error code, platform error
 * code and typed data.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public class Result<T>
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public ExternalErrorCodeEnum? ErrorCode { get; set; }

        public SimicasErrorCodeEnum SimicasErrorCode { get; set; }

        public T Data { get; set; }
    }
}
