/*
 * Exception for client failures that carries a type enum and, for platform replies, the reply's
 * error code. The nested SIMICAS_EXCEPTION class hands out ready-made exceptions by type.
 * ErrorCheck in the HTTP extensions builds the ones that carry an error code.
 */
using System.Resources;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public class SimicasClientException : Exception
    {
        /// <summary>
        /// Looks up resources whose base name is this class's full name, in the assembly that
        /// defines the class.
        /// </summary>
        public static readonly ResourceManager EXCEPTION_MSG_MANAGER = new ResourceManager(typeof(SimicasClientException).FullName, typeof(SimicasClientException).Assembly);

        /// <summary>
        /// The message is stored as given and ExceptionType is fixed here. ErrorCode stays 0 unless
        /// it is set through an object initializer.
        /// </summary>
        public SimicasClientException(string message, SimicasExceptionTypeEnum exceptionType) : base(message)
        {
            ExceptionType = exceptionType;
        }

        /// <summary>
        /// errorCode of the platform reply, 0 for local errors
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// Set only by the constructor, so it cannot change after the exception is thrown.
        /// </summary>
        public SimicasExceptionTypeEnum ExceptionType { get; }

        /// <summary>
        /// Each property getter builds a new instance, so two throws never share one exception
        /// object, its stack trace or a later-set ErrorCode.
        /// </summary>
        public static class SIMICAS_EXCEPTION
        {
            public static SimicasClientException InvalidSimicasCert => Of(SimicasExceptionTypeEnum.InvalidSimicasCert);
            public static SimicasClientException SimicasCertDateInvalid => Of(SimicasExceptionTypeEnum.SimicasCertDateInvalid);
            public static SimicasClientException VpnOpenFail => Of(SimicasExceptionTypeEnum.VpnOpenFail);
            public static SimicasClientException VpnOpenFailDueToInvalidConfig => Of(SimicasExceptionTypeEnum.VpnOpenFailDueToInvalidConfig);
            public static SimicasClientException VpnOpenFailDueToStartProcessFail => Of(SimicasExceptionTypeEnum.VpnOpenFailDueToStartProcessFail);
            public static SimicasClientException MqttServerFail => Of(SimicasExceptionTypeEnum.MqttServerFail);
            public static SimicasClientException MqttMsgProcessFail => Of(SimicasExceptionTypeEnum.MqttMsgProcessFail);
            public static SimicasClientException OpenVpnNotInstall => Of(SimicasExceptionTypeEnum.OpenVpnNotInstall);
            public static SimicasClientException OpenVpnCertInvalid => Of(SimicasExceptionTypeEnum.OpenVpnCertInvalid);
            public static SimicasClientException MqttSubscribeFail => Of(SimicasExceptionTypeEnum.MqttSubscribeFail);
            public static SimicasClientException GetDeviceStatusFail => Of(SimicasExceptionTypeEnum.GetDeviceStatusFail);
            public static SimicasClientException SimicasResponseInvalid => Of(SimicasExceptionTypeEnum.SimicasResponseInvalid);
            public static SimicasClientException UserCancelLogin => Of(SimicasExceptionTypeEnum.UserCancelLogin);
            public static SimicasClientException AesEncryptFailWithInvalidKey => Of(SimicasExceptionTypeEnum.AesEncryptFailWithInvalidKey);
            public static SimicasClientException AesEncryptFailWithInvalidVector => Of(SimicasExceptionTypeEnum.AesEncryptFailWithInvalidVector);
            public static SimicasClientException AesEncryptFailWithInvalidInput => Of(SimicasExceptionTypeEnum.AesEncryptFailWithInvalidInput);
            public static SimicasClientException NetworkError => Of(SimicasExceptionTypeEnum.NetworkError);

            /// <summary>
            /// The message is the enum member's name. For example, NetworkError yields an exception
            /// whose Message is "NetworkError" and whose ErrorCode is 0.
            /// </summary>
            private static SimicasClientException Of(SimicasExceptionTypeEnum exceptionType)
            {
                return new SimicasClientException(exceptionType.ToString(), exceptionType);
            }
        }
    }
}
