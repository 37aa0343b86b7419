/*
 * Enumerations shared across the core library: device connection states, the outcome codes and
 * sources of remote operations, error categories and server error codes, a token-invalid reason,
 * an application command, and result codes for a native call. Most members have explicit numbers,
 * so reordering members does not change their values.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    /// <summary>
    /// Internal, so only code in this assembly can use these states.
    /// </summary>
    internal enum DeviceStateEnum
    {
        VpnConnected=0,
        VpnDisconnect= 1,
        Offline=2,
    }

    /// <summary>
    /// Codes are grouped by hundreds: 0 is success, 100 to 108 are failures and 200 to 202 are
    /// disconnections. For example, 105 (Failed_Timeout) falls in the failure group.
    /// </summary>
    public enum OperationCode
    {
        Success = 0,

        Failed = 100,
        Failed_Passthroguh = 101,
        Failed_TransferNotOpen = 102,
        Failed_NeedLogin=103,
        Failed_LoginError=104,
        Failed_Timeout=105,
        Failed_Locked=106,
        Failed_CertInvalid = 107,
        Failed_Connect = 108,


        Disconnect = 200,
        Disconnect_Manual = 201,
        Disconnect_Auto = 202,
    }

    /// <summary>
    /// Numbering starts at 1, so default(OperationSource), which is 0, matches none of the named
    /// members.
    /// </summary>
    public enum OperationSource
    {
        VNC =1,
        Passthrough=2,
    }

    public enum OperationStatus
    {
        Success=0,
        Failed=1,
    }

    /// <summary>
    /// OtherError is 0, so an uninitialized field of this type reads as OtherError. The remaining
    /// members run without gaps from 1 to 27.
    /// </summary>
    public enum SimicasExceptionTypeEnum
    {
        OtherError = 0,
        InvalidSimicasCert=1,
        SimicasCertDateInvalid = 2,
        GetMqttInfoFail =3,
        GetVpnInfoFail=4,
        VpnOpenFail=5,
        VpnOpenFailDueToInvalidConfig=6,
        VpnOpenFailDueToStartProcessFail=7,
        DeviceCanNotUseVpn=8,
        MqttServerFail=9,
        MqttHostAnalysisFail=10,
        MqttMsgInvalid=11,
        MqttMsgProcessFail=12,
        DeviceOfflineOrNoMqttAcl=13,
        OpenVpnNotInstall=14,
        OpenVpnCertInvalid=15,
        MqttSubscribeFail=16,
        GetDeviceStatusFail=17,
        SimicasResponseInvalid=18,
        UserCancelLogin = 19,
        AesEncryptFailWithInvalidKey = 20,
        AesDecryptFailWithInvalidKey = 21,
        AesEncryptFailWithInvalidVector = 22,
        AesDecryptFailWithInvalidVector = 23,
        AesEncryptFailWithInvalidInput = 24,
        AesDecryptFailWithInvalidInput = 25,
        NetworkError = 26,
        HttpApiError = 27
    }
    

    /// <summary>
    /// Normal has the same number as the HTTP 401 Unauthorized status.
    /// </summary>
    public enum TokenInvalidReasonEnum 
    {
        Normal = 401,
        Ondemand = 420
    }

    public enum CommandCode
    {
        ExitApplication = 1,
    }

    /// <summary>
    /// Codes fall into bands: 10000s for general service errors, 22500s for login, 41000s for
    /// device and 80000s for VPN. Unknown is negative, which keeps it outside all of these bands.
    /// </summary>
    public enum SimicasErrorCodeEnum
    {
        Unknown = -101,


        SERVICE_IS_ABNORMAL = 10000,
        INTERNAL_EXCEPTION_OCCURS = 10001,
        VERIFICATION_FAILED = 10002,
        INVALID_PARAMETER = 10003,

        LOGIN_FAILED = 22500,
        USERNAME_OR_PASSWORD_IS_INCORRECT = 22501,
        ACCOUNT_LOCKED = 22502,
        USER_LOGGED_IN_ALREADY = 22503,

        DEVICE_NOT_EXIST = 41001,
        DEVICE_CHECK_CODE_INVALID = 41009,
        DEVICE_HAS_BEEN_FROZEN = 41010,
        DEVICE_UNAUTHORIZED = 41011,
        DEVICE_NOT_ACTIVE = 41012,
        NO_OPERATE_PERMISSION = 41013,
        DEVICE_HAS_EXPIRED = 41014,
        VPN_DEVICE_GET_FAILED = 80002,
        VPN_INSTANCE_NOT_EXIST = 80003,
        VPN_INSTANCE_NOT_AVAILABLE = 80004,
        VPN_CERTIFICATE_GENERATION_FAILED = 80005,
        TOO_MANY_INVALID_REQUESTS = 80006,
    }


    public enum ExternalErrorCodeEnum
    {
        //Simicas 证书过期
        TokenInvalidOrExpired = 1001,
        //账户异地登陆
        AccountLoginByOtherClient = 1002,
        //用户取消登录
        UserCancelLogin = 1003,
    }

    /// <summary>
    /// Members use Win32 error-code names and numbers, for example ERROR_INVALID_PARAMETER is 87.
    /// NO_ERROR (0) means success.
    /// </summary>
    internal enum ArpResultEnum
    {
        NO_ERROR = 0x00000000,
        ERROR_GEN_FAILURE = 31,
        ERROR_BAD_NET_NAME = 67,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_BUFFER_OVERFLOW = 111,

        ERROR_NETWORK_UNREACHABLE = 1231,

        ERROR_INVALID_USER_BUFFER = 1784,

        ERROR_NOT_FOUND = 8470,
        ERROR_NOT_SUPPORTED = 8584,
    }
}
