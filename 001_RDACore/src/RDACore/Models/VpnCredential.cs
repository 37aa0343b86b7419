/*
 * Carries a VPN user name, password and OpenVPN configuration text together with a
 * SimicasExceptionTypeEnum value, all as settable properties.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public class VpnCredential
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// OpenVPN client configuration
        /// </summary>
        public string Content { get; set; }

        public SimicasExceptionTypeEnum ExceptionType { get; set; }
    }
}
