/*
 * Exception raised when a server certificate fails validation; without arguments it carries "Cert
 * is invalid!".
 */
using System;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Exceptions
{
    public class CertInvalidException:Exception
    {
        public CertInvalidException() : base(Default_Message)
            {

            }

        public CertInvalidException(string message) : base(message)
            {

            }
        private static readonly string Default_Message = "Cert is invalid!";
    }
}
