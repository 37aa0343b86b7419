/*
 * Holds the "Bearer " prefix, trailing space included, and a shared UTF-8 encoding constant.
 */
using System.Text;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    internal static class SimicasHttpClientConst
    {
        public const string SIMICAS_HEADER_TOKEN_HEADER_NAME = "Bearer ";

        public static readonly Encoding DO_LOGIN_ENCOER_TYPE_CONST = Encoding.UTF8;
    }
}
