/*
 * Reply with an integer status whose Success holds for any 2xx code, for example 204 but not 304.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore.Transfer
{
    public class HttpResult<T>
    {
        public int Status { get; set; }

        public bool Success => Status >= 200 && Status < 300;

        public T Data { get; set; }

        public string ResponseMessage { get; set; }
    }
}
