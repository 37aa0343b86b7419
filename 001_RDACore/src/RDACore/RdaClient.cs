/*
 * Provides one shared entry point over the platform HTTP client, the MQTT client and the local
 * OpenVPN client, reached through RdaClient.Instance. Settings and events are passed straight
 * through to those clients' shared instances and static events. Platform calls turn each
 * SimicasHttpResult into a Result through Convert, which uses two resource managers to map error
 * codes and message keys to localized text. InitVpn returns the VpnCredential that StartVPN takes.
 * If StartVPN or FindAndSetTapIp fails, the platform is told to disconnect and the current device
 * code is cleared. Bad parameters return a failed Result before any network or VPN call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Resources;
using System.Threading.Tasks;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public class RdaClient
    {
        /// <summary>
        /// The singleton is built during type initialization, so the private constructor's process
        /// cleanup runs once, before the first use of Instance.
        /// </summary>
        private static readonly RdaClient instance = new RdaClient();

        public static RdaClient Instance
        {
            get
            {
                return instance;
            }
        }


        private const string UNKNOWN_ERR_MSG = "UnknownError";
        private const string LOGIN_DUPLICATE_ERR_MSG = "Login failed, user logged in";
        private const string SUGGEST_TIP = "SUGGEST_TIP";

        /// <summary>
        /// ResourceManager.GetString returns null for a missing key. That is why many lookups below
        /// fall back with the ?? operator.
        /// </summary>
        public static ResourceManager EXCEPTION_MSG_MANAGER = new ResourceManager(typeof(SimicasClientException).FullName, typeof(SimicasClientException).Assembly);
        public static ResourceManager ERROR_CODE_MANAGER = new ResourceManager(typeof(SimicasErrorCodeEnum).FullName, typeof(SimicasErrorCodeEnum).Assembly);

        private RdaClient()
        {
            // Clears leftover OpenVPN processes before the client is used, so a new connection
            // does not start alongside an old one.
            OpenVPNClient.KillRemainProcessSync();
        }    

        public bool VpnOpen
        {
            get
            {
                return OpenVPNClient.Instance.VpnOpen;
            }
        }

        public bool IsTokenTimeout
        {
            get
            {
                return SimicasHttpClient.IsTokenTimeout;
            }
        }

        public string Host
        {
            get
            {
                return SimicasHttpClient.Instance.Host;
            }
            set
            {
                // A null or empty host never reaches the HTTP client. The built-in platform
                // address is stored instead.
                if (string.IsNullOrEmpty(value))
                {
                    SimicasHttpClient.Instance.Host = "https://rda-platform.example";
                    return;
                }
                SimicasHttpClient.Instance.Host = value;
            }
        }

        public string Port
        {
            get
            {
                return SimicasHttpClient.Instance.Port;
            }
            set
            {
                // Stores the original string rather than the parsed number. For example, "8443" is
                // kept as "8443", while "0", "70000" or "abc" all fall back to "443".
                if (int.TryParse(value, out int portNumber) && portNumber >= 1 && portNumber <= 65535)
                {
                    SimicasHttpClient.Instance.Port = value;
                }
                else
                {
                    SimicasHttpClient.Instance.Port = "443";
                }
            }
        }

        /// <summary>
        /// This event and the ones below keep no handlers of their own. They add and remove
        /// handlers on the static events of the underlying clients, so subscriptions last longer
        /// than any one caller.
        /// </summary>
        public event EventsSignature.DeviceRefreshHandler RefreshEvent
        {
            add
            {
                SimicasMqttClient.DeviceRefreshEvent += value;
            }
            remove
            {
                SimicasMqttClient.DeviceRefreshEvent -= value;
            }
        }

        public event EventsSignature.VpnDisconnectHandler VpnDisconnectEvent
        {
            add
            {
                OpenVPNClient.OpenVpnDisconnectEvent += value;
            }
            remove
            {
                OpenVPNClient.OpenVpnDisconnectEvent -= value;
            }
        }

        public event EventsSignature.DeviceVpnOpDisable DeviceVpnOpStateEvent
        {
            add
            {
                OpenVPNClient.DeviceVpnOpStateEvent += value;
            }
            remove
            {
                OpenVPNClient.DeviceVpnOpStateEvent -= value;
            }
        }

        public event EventsSignature.VpnReconnectHandler VpnReconnectEvent
        {
            add
            {
                OpenVPNClient.OpenVpnReconnectEvent += value;
            }
            remove
            {
                OpenVPNClient.OpenVpnReconnectEvent -= value;
            }
        }

        public VpnInstance SelectedVpnServer
        {
            get
            {
                return SimicasHttpClient.Instance.CurrentVpn;
            }
            set
            {
                SimicasHttpClient.Instance.CurrentVpn = value;
            }
        }

        public event EventsSignature.ReLoginHandler ReLoginEvent
        {
            add
            {
                SimicasHttpClient.ReLoginEvent += value;
            }
            remove
            {
                SimicasHttpClient.ReLoginEvent -= value;
            }
        }

        public event EventsSignature.ForceKillVPNEvent KillVPNEvent
        {
            add
            {
                OpenVPNClient.NeedKillVPNEvent += value;
                // Every time a handler is added, a kill of the OpenVPN process is also started,
                // not just the first time.
                OpenVPNClient.KillOpenVPNProcessByUser();
            }
            remove
            {
                OpenVPNClient.NeedKillVPNEvent -= value;
            }
        }
        
        public bool ValidateHttpCert
        {
            set
            {
                SimicasHttpClient.Instance.ForceValidateCert = value;
            }
        }

        public event EventsSignature.AccountKicked AccountKickedEvent
        {
            add
            {
                SimicasHttpClient.AccountKickEvent += value;
            }
            remove
            {
                SimicasHttpClient.AccountKickEvent -= value;
            }
        }

        public event EventsSignature.NetworkQualityTest NetworkQualityEvent
        {
            add
            {
                SimicasHttpClient.NetworkQualityEvent += value;
            }
            remove
            {
                SimicasHttpClient.NetworkQualityEvent -= value;
            }
        }


        /// <summary>
        /// Builds the caller-facing Result in three steps: message text, external error code, then
        /// payload. Success is copied from HttpRequestSuccess, so a request can succeed and still
        /// carry an error message.
        /// </summary>
        private static Result<T> Convert<T>(SimicasHttpResult<T> source)
        {
            Result<T> dest = new Result<T>();
            dest.Success = source.HttpRequestSuccess;
            if (source.ErrorCode != 0)
            {
                // Looks up text by the enum member's name. For example, error code 1234 gives
                // "[1234]    " plus the localized text for that member. If the number has no enum
                // member, ToString yields the digits; if no resource is found, GetString returns
                // null and the message ends after the spaces.
                string message = $"[{source.ErrorCode}]    {ERROR_CODE_MANAGER.GetString(((SimicasErrorCodeEnum)source.ErrorCode).ToString())}";
                dest.Message = message;
                if (source.ErrorCode == (int)SimicasErrorCodeEnum.VPN_CERTIFICATE_GENERATION_FAILED)
                {
                    dest.Message = dest.Message + ERROR_CODE_MANAGER.GetString(SUGGEST_TIP);
                }
            }
            else if (!String.IsNullOrEmpty(source.Message))
            {
                // Server messages are first used as resource keys. If the key is unknown, the raw
                // message is shown unchanged.
                dest.Message = EXCEPTION_MSG_MANAGER.GetString(source.Message) ?? source.Message;
            }

            // Checks run in order, so a 401 status always becomes TokenInvalidOrExpired, even when
            // an error code or message would match a later branch.
            if (source.Status == HttpStatusCode.Unauthorized)
            {
                dest.ErrorCode = ExternalErrorCodeEnum.TokenInvalidOrExpired;
            }
            else if (source.ErrorCode == (int)SimicasDetailError.LOGIN_FAIL_PASSWORD_WRONG)
            {
                dest.ErrorCode = ExternalErrorCodeEnum.AccountLoginByOtherClient;
            }
            else if ("UserCancelLogin".Equals(source.Message))
            {
                dest.ErrorCode = ExternalErrorCodeEnum.UserCancelLogin;
            }
            else if ("OpenVpnCertInvalid".Equals(source.Message))
            {
                // This branch only rewrites the message with the suggestion tip appended.
                // ErrorCode keeps whatever value the new Result has by default.
                dest.Message = (EXCEPTION_MSG_MANAGER.GetString(source.Message) ?? source.Message) + EXCEPTION_MSG_MANAGER.GetString(SUGGEST_TIP);
            }
            else
            {
                dest.ErrorCode = null;
            }

            // The raw code is cast even when it is 0 or has no named member, so callers always get
            // some SimicasErrorCode.
            dest.SimicasErrorCode = (SimicasErrorCodeEnum)source.ErrorCode;

            dest.Data = source.Embedded;
            return dest;
        }

        /// <summary>
        /// Generic failure for empty arguments. It logs a debug line and uses the "InvalidParam"
        /// text. The overload below logs nothing and looks up the text by the given key.
        /// </summary>
        private static Result<T> InvalidParamResult<T>()
        {
            LogFileHelper.Instance.WriteRemoteDebugLog(LogTypeEnum.Info, "Invoke Rdaclient with empty param");
            return new Result<T>
            {
                Success = false,
                Message = EXCEPTION_MSG_MANAGER.GetString("InvalidParam")
            };
        }

        private static Result<T> InvalidParamResult<T>(string reason)
        {
            return new Result<T>
            {
                Success = false,
                Message = EXCEPTION_MSG_MANAGER.GetString(reason)
            };
        }

        /// <summary>
        /// Wraps a failed device lookup. For example, ErrorCode 1234 with message "not found" gives
        /// the message "1234 not found".
        /// </summary>
        private static Result<T> InvalidParamResult<T>(SimicasHttpResult<PageDevices> deviceResult)
        {
            Result<T> result = new Result<T>();
            result.Success = false;
            SimicasErrorCodeEnum errorcode;
            if (Enum.TryParse(deviceResult.ErrorCode.ToString(), out errorcode))
            {
                result.Message = $"{deviceResult.ErrorCode} {deviceResult.Message}";
            }
            else
            {
                result.Message = deviceResult.Message;
            }

            return result;
        }

        /// <summary>
        /// 关闭本地由平台发起的VPN连接
        /// </summary>
        private async Task CloseLocalVpn()
        {
            // Does nothing when no VPN is open. Otherwise it closes the device-side VPN for the
            // current device first, while that code is still known, and only then shuts down the
            // local client on a thread-pool task.
            if (OpenVPNClient.Instance.VpnOpen)
            {
                await OpenVPNClient.Instance.CloseDeviceVpn(OpenVPNClient.Instance.CurrentDeviceCode);
                await Task.Run(OpenVPNClient.Instance.Shutdown);
            }
        }

        public async Task<Result<List<VpnInstance>>> GetVPNList()
        {
            SimicasHttpResult<List<VpnInstance>> data = await SimicasHttpClient.Instance.GetVPNList();
            return Convert(data);
        }

        /// <summary>
        /// 登陆平台账号
        /// </summary>
        /// <param name="userName">平台用户名</param>
        /// <param name="password">平台密码</param>
        /// <param name="forceLogin">如果已经登陆在其他端, 是否强制登陆</param>
        public async Task<Result<bool>> Login(string userName, string password, bool forceLogin)
        {
            // Both fields are checked before the HTTP call. The reason string is also the resource
            // key for the returned message.
            if(string.IsNullOrEmpty(password) || string.IsNullOrEmpty(userName))
            {
                return InvalidParamResult<bool>("Invalid userName or password");
            }

            SimicasHttpResult<bool> data = await SimicasHttpClient.Instance.Login(userName, password, forceLogin);
            return Convert(data);
        }

        /// <summary>
        /// 退出登陆
        /// </summary>
        public async Task<Result<bool>> Logout()
        {
            SimicasHttpResult<bool> data = await SimicasHttpClient.Instance.LogOut();
            return Convert(data);
        }

        /// <summary> 
        /// 获取MQTT连接信息
        /// </summary>
        public async Task<Result<bool>> InitMQTT()
        {
            // Only asks the platform for MQTT connection info. The Result carries the flag
            // returned by the HTTP client.
            SimicasHttpResult<bool> data = await SimicasHttpClient.Instance.GetMqttInfo();
            return Convert(data);
        }

        /// <summary>
        /// 获取设备列表
        /// </summary>
        /// <param name="deviceCodeOrName">搜索关键字, 匹配设备编码或者名称</param>
        /// <param name="customerId">用于查询这个客户下的设备</param>
        /// <param name="projectId">用于查询该项目下的设备</param>
        /// <param name="page">搜索页</param>
        /// <param name="size">每页的搜索结果数</param>
        public async Task<Result<PageDevices>> GetDeviceList(string deviceCodeOrName, string customerId, string projectId, int page, int size)
        {
            // Passes all arguments through without checks, so paging values and empty filters are
            // left to the HTTP client and the platform.
            SimicasHttpResult<PageDevices> data = await SimicasHttpClient.Instance.GetDeviceList(deviceCodeOrName, customerId, projectId, page, size);
            return Convert(data);
        }

        public async Task<Result<DeviceRefreshModel>> RequestState(string deviceCode)
        {
            if (string.IsNullOrEmpty(deviceCode))
            {
                return InvalidParamResult<DeviceRefreshModel>();
            }

            Result<DeviceRefreshModel> result = new Result<DeviceRefreshModel>();
            try
            {
                // The device state comes from the OpenVPN client, not the platform HTTP client.
                // Any exception is logged and turned into a failed Result instead of being
                // rethrown.
                result.Data = await OpenVPNClient.Instance.GetDevicePLCIp(deviceCode);
                result.Success = true;
            }
            catch(Exception exception)
            {
                LogFileHelper.Instance.WriteRemoteUserLog(exception, "");
                // Tries the exception message as a resource key. If that key is missing, it uses
                // the generic unknown-error text.
                result.Message = EXCEPTION_MSG_MANAGER.GetString(exception.Message) ?? EXCEPTION_MSG_MANAGER.GetString(UNKNOWN_ERR_MSG);
                result.Success = false;
            }

            return result;
        }


        /// <summary>
        /// 初始化VPN账号
        /// </summary>
        public async Task<Result<VpnCredential>> InitVpn(string deviceCode)
        {
            if (string.IsNullOrEmpty(deviceCode))
            {
                return InvalidParamResult<VpnCredential>();
            }

            // Confirms the device exists on the platform before asking for VPN credentials. If the
            // lookup fails, the method returns early and StartVpn is never called.
            SimicasHttpResult<PageDevices> deviceResult = await SimicasHttpClient.Instance.GetDeviceByCode(deviceCode);
            if (!deviceResult.HttpRequestSuccess)
            {
                return InvalidParamResult<VpnCredential>(deviceResult);
            }

            SimicasHttpResult<VpnCredential> data = await SimicasHttpClient.Instance.StartVpn(deviceCode);
            return Convert(data);
        }

        /// <summary>
        /// 设置TAP的IP及路由
        /// </summary>
        public async Task<Result<string>> FindAndSetTapIp(string lanIp, string lanMask, string lanGateWay, string plc1Ip, string plc2Ip, string plc3Ip, string plc4Ip)
        {
            // Only the LAN address, mask and gateway are required. The four PLC addresses are
            // passed on even when empty.
            if(string.IsNullOrEmpty(lanIp) || string.IsNullOrEmpty(lanMask) || string.IsNullOrEmpty(lanGateWay))
            {
                return InvalidParamResult<string>();
            }

            Result<string> result = new Result<string>();
            result.Data = await OpenVPNClient.Instance.FindAndSetTapIp(lanIp, lanMask, lanGateWay, plc1Ip, plc2Ip, plc3Ip, plc4Ip, true);
            // An empty or null string from FindAndSetTapIp counts as failure. There is no separate
            // status value.
            result.Success = !string.IsNullOrEmpty(result.Data);
            if (!result.Success)
            {
                // Undoes the session on the platform and clears the current device code so later
                // calls do not act on a stale device. SelectedVpnServer must already be set,
                // because its InstanceId is read here.
                await SimicasHttpClient.Instance.DisconnectVpn(OpenVPNClient.Instance.CurrentDeviceCode, SimicasHttpClient.Instance.CurrentVpn.InstanceId, true);
                OpenVPNClient.Instance.CurrentDeviceCode = string.Empty;
                result.Message = EXCEPTION_MSG_MANAGER.GetString("Change Ip Fail");
            }
            return result;
        }

        public async Task<Result<List<Customer>>> GetProjects()
        {
            SimicasHttpResult<List<Customer>> data = await SimicasHttpClient.Instance.GetProjects();
            return Convert(data);
        }

        /// <summary>
        /// 初始化OpenVPN客户端
        /// </summary>
        public async Task<Result<bool>> StartVPN(VpnCredential vpnuser)
        {
            // The null-conditional check also rejects a null credential, so vpnuser can be used
            // directly below.
            if(string.IsNullOrEmpty(vpnuser?.UserName) || string.IsNullOrEmpty(vpnuser?.Password))
            {
                return InvalidParamResult<bool>();
            }

            Result<bool> result = new Result<bool>();
            try
            {
                result.Data = await OpenVPNClient.Instance.Start(vpnuser);
                result.Success = result.Data;
                if (!result.Success)
                {
                    // VPN断开之后需要将设备端的vpn关闭
                    await SimicasHttpClient.Instance.DisconnectVpn(OpenVPNClient.Instance.CurrentDeviceCode, SimicasHttpClient.Instance.CurrentVpn.InstanceId, true);
                    OpenVPNClient.Instance.CurrentDeviceCode = string.Empty;
                    // The failure text is found by the name of the credential's ExceptionType
                    // value.
                    result.Message = EXCEPTION_MSG_MANAGER.GetString(vpnuser.ExceptionType.ToString());
                }
            }
            catch (Exception e)
            {
                LogFileHelper.Instance.WriteRemoteUserLog(e, "");
                result.Data = false;
                result.Message = EXCEPTION_MSG_MANAGER.GetString(e.Message) ?? EXCEPTION_MSG_MANAGER.GetString(UNKNOWN_ERR_MSG);
                result.Success = false;
            }
            return result;
        }

        /// <summary>
        /// The compiler fills caller with the calling member's name. NeedIgnoreReloginEvent turns
        /// that name into the flag passed to DisconnectVpn.
        /// </summary>
        public async Task<Result<bool>> Disconnect(string deviceCode, string instanceId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (string.IsNullOrEmpty(deviceCode) || string.IsNullOrEmpty(instanceId))
            {
                return InvalidParamResult<bool>();
            }

            SimicasHttpResult<bool> data = await SimicasHttpClient.Instance.DisconnectVpn(deviceCode, instanceId, SimicasHttpClientExtension.NeedIgnoreReloginEvent(caller));
            return Convert(data);
        }

        /// <summary>
        /// 关闭所有与平台的连接
        /// </summary>
        public async Task DisconnectVpnAndMqtt()
        {
            // VPN comes first so its device-side close can still reach the platform before MQTT is
            // shut down.
            await CloseLocalVpn();
            await SimicasMqttClient.CloseClient();
        }

        /// <summary>
        /// 仅关闭由本地平台发起的VPN连接
        /// </summary>
        public async Task DisconnectLocalVpn()
        {
            // Leaves the MQTT client running. Only the platform-started VPN is closed.
            await CloseLocalVpn();
        }

        /// <summary>
        /// 设置需要订阅的设备
        /// </summary>
        public async Task<Result<bool>> SubscribeDevice(string deviceCode)
        {
            if (string.IsNullOrEmpty(deviceCode))
            {
                return InvalidParamResult<bool>();
            }

            Result<bool> result = new Result<bool>();
            try
            {
                // Wraps the single code in a one-item list and goes through the same
                // ReplaceSubscribe call as the list overload.
                await SimicasMqttClient.ReplaceSubscribe(new List<string> { deviceCode });
                result.Data = true;
                result.Success = true;
            }
            catch (Exception exception)
            {
                LogFileHelper.Instance.WriteRemoteUserLog(exception, "");
                result.Message = EXCEPTION_MSG_MANAGER.GetString(exception.Message) ?? EXCEPTION_MSG_MANAGER.GetString(UNKNOWN_ERR_MSG);
                result.Success = false;
                result.Data = false;
            }

            return result;
        }

        /// <summary>
        /// 设置需要订阅的设备
        /// </summary>
        public async Task<Result<bool>> SubscribeDevice(List<string> deviceCodes)
        {
            // Rejects a null list, an empty list, or any null or empty entry before subscribing.
            // Duplicate codes are not checked and are passed on as given.
            if (deviceCodes == null || deviceCodes.Count == 0 || deviceCodes.Any(string.IsNullOrEmpty))
            {
                return InvalidParamResult<bool>();
            }

            Result<bool> result = new Result<bool>();
            try
            {
                // Any exception from the MQTT client is logged and reported as a failed Result
                // with Data false.
                await SimicasMqttClient.ReplaceSubscribe(deviceCodes);
                result.Data = true;
                result.Success = true;
            }
            catch (Exception exception)
            {
                LogFileHelper.Instance.WriteRemoteUserLog(exception, "");
                result.Message = EXCEPTION_MSG_MANAGER.GetString(exception.Message) ?? EXCEPTION_MSG_MANAGER.GetString(UNKNOWN_ERR_MSG);
                result.Success = false;
                result.Data = false;
            }

            return result;
        }
    }
}
