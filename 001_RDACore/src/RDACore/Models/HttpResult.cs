/*
 * Platform HTTP reply: the status code plus the body's code, error code, message and Embedded
 * payload.
 */
using System.Net;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public class HttpResult
    {
        public HttpStatusCode Status { get; set; }
    }

    public class SimicasHttpResult<T> : HttpResult
    {
        public int Code { get; set; }

        public int ErrorCode { get; set; }

        public string Message { get; set; }

        public T Embedded { get; set; }

        /// <summary>
        /// Status 201 and any nonzero ErrorCode both count as failure.
        /// </summary>
        public bool HttpRequestSuccess => Status == HttpStatusCode.OK && ErrorCode == 0;
    }
}
