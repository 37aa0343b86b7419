/*
 * Sends HTTPS requests to a device's transfer server on port 5001 through one shared client
 * instance. LoginAsync first fetches a login id with GetAsync, then posts the user name and a
 * password hash salted with that id. GetAsync and PostAsync deserialize JSON bodies only for
 * success statuses, and they turn thrown exceptions into status codes instead of rethrowing them.
 * Every request gets its own 120-second timeout linked to the caller's token, because the
 * HttpClient itself never times out. Server certificates that fail normal validation are accepted
 * only if they chain to a root or intermediate certificate embedded in the assembly.
 */
using Siemens.Welrator.Hmi.RDA.RDACore.Exceptions;
using Siemens.Welrator.Hmi.RDA.RDACore.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Transfer
{
    public class TransferClient
    {
        /// <summary>
        /// Guards creation of the shared instance in Instance.
        /// </summary>
        private static readonly object lockObject = new object();
        // 设置单体
        private static TransferClient? client;
        public static TransferClient Instance
        {
            get
            {
                // Double-checked creation. The outer check skips the lock once the instance
                // exists. The inner check stops two threads that both saw null from each creating
                // an instance.
                if (client == null)
                {
                    lock (lockObject)
                    {
                        if (client == null)
                        {
                            client = new TransferClient();
                        }
                    }
                }
                return client!;
            }
        }
        /// <summary>
        /// http client request timeout
        /// </summary>
        private const int HTTP_TIMEOUT = 120;
        /// <summary>
        /// A single HttpClient is used for every request. Cookies the server sets on one response
        /// are kept in cookieContainer and sent on later requests to the same host.
        /// </summary>
        private readonly HttpClient httpClient;
        private readonly CookieContainer cookieContainer;
        /// <summary>
        /// transfer server port
        /// </summary>
        private const string SERVER_PORT = "5001";
        /// <summary>
        /// Used when LoginAsync gets a null, empty or whitespace user name.
        /// </summary>
        private const string DEFAULT_USERNAME = "smart";
        /// <summary>
        /// Status values 801 and 901 lie outside the standard 1xx to 5xx HTTP ranges, so they
        /// cannot be mistaken for real server statuses.
        /// </summary>
        public const int HttpStatusCode_RequestCanceled = 801;

        public const int HttpStatusCode_CertInvalid = 901;
        /// <summary>
        /// ClientCertificateOption.Manual stops the handler from picking a client certificate on
        /// its own. Only TLS 1.2 and 1.3 are allowed, and ServerCertificateValidationCallbackHandle
        /// decides which server certificates pass.
        /// </summary>
        public TransferClient()
        {
            this.cookieContainer = new CookieContainer();
            var httpClientHandler = new HttpClientHandler()
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                UseCookies = true,
                CookieContainer = this.cookieContainer,
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                ServerCertificateCustomValidationCallback = ServerCertificateValidationCallbackHandle,
            };
            // The client-wide timeout is infinite. Each method builds a 120-second token and links
            // it with the caller's token, so whichever fires first cancels the request.
            httpClient = new HttpClient(httpClientHandler)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
        }
        /// <summary>
        /// 登录server
        /// </summary>
        /// <param name="ip">登录ip</param>
        /// <param name="username">登录用户名</param>
        /// <param name="password">登录密码</param>
        /// <returns></returns>
        public async Task<HttpResult<bool>> LoginAsync(string ip,
            CancellationToken cancelToken,
            string username = DEFAULT_USERNAME, string password = "")
        {
            // The GET and the POST both go to the same "login" URL. The status of the GET is
            // returned if it fails; otherwise it is overwritten by the status of the POST.
            HttpResult<bool> loginResult = new HttpResult<bool>();
            string url = BuildRequestUrl(ip, "login");
            // A failed GET returns its status (for example 417, or 901 for a rejected certificate)
            // and no POST is sent.
            var getLoginIdResult = await GetAsync<LoginModel>(url,cancelToken);
            loginResult.Status = getLoginIdResult.Status;
            if (!getLoginIdResult.Success) {
                return loginResult;
            }
            // The blank-name check runs only after a successful GET, so a blank name still costs
            // one round trip.
            if (String.IsNullOrWhiteSpace(username))
            {
                username = DEFAULT_USERNAME;
            }
            LoginModel requestModel = new LoginModel
            {
                UserName = username,
                Password = GetHashPassword(password, getLoginIdResult.Data!.LoginID),
                LoginID = getLoginIdResult.Data!.LoginID
            };
            StringContent jsonContent = new StringContent(JsonSerializer.Serialize(requestModel), Encoding.UTF8, "application/json");
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(HTTP_TIMEOUT));
            // This is a linked source, so either caller cancellation or the 120-second limit
            // aborts the POST and the body read.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutCts.Token);
            using HttpResponseMessage httpResponse = await httpClient?.PostAsync(url, jsonContent,cts.Token)!;
            // The POST is not inside a try block. A timeout, a cancellation or a network failure
            // here propagates to the caller as an exception instead of becoming a status code.
            loginResult.ResponseMessage = await httpResponse.Content.ReadAsStringAsync(cts.Token);
            loginResult.Status = (int)httpResponse.StatusCode;
            return loginResult;
        }

        /// <summary>
        /// Returns the HTTP status and raw body. Data is set only for a 2xx response; otherwise it
        /// stays at its default.
        /// </summary>
        public async Task<HttpResult<T?>> GetAsync<T>(string url,CancellationToken cancelToken)
        {
            HttpResult<T?> result = new HttpResult<T?>();
            try
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(HTTP_TIMEOUT));
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutCts.Token);
              
                using HttpResponseMessage response = await httpClient?.GetAsync(url, cts.Token)!;
                // The body is read even for error statuses, so the caller can inspect the server's
                // error text.
                result.ResponseMessage = await response.Content.ReadAsStringAsync(cts.Token);
                result.Status = (int)response.StatusCode;
                if (response.IsSuccessStatusCode)
                {
                    var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // Case-insensitive matching lets a JSON property such as "loginid" fill
                    // LoginID.
                    result.Data = JsonSerializer.Deserialize<T>(result.ResponseMessage, jsonOptions);
                }
              
            }
            catch (Exception ex)
            {
                LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, $"httpClient request excepition, url: {url}\r\nMessage: {ex.Message} {ex.StackTrace}");
                // Every exception, including timeout and cancellation, becomes 417
                // (ExpectationFailed). The one exception is a CertInvalidException found as the
                // direct inner exception, which becomes 901. Only one level of nesting is checked.
                result.Status = (int)HttpStatusCode.ExpectationFailed;
                if (ex.InnerException != null)
                {
                    if (ex.InnerException is CertInvalidException)
                    {
                        result.Status = HttpStatusCode_CertInvalid;
                    }
                }
            }           
            return result;
        }

        /// <summary>
        /// Same flow as GetAsync, but every exception becomes 417, including certificate
        /// rejections.
        /// </summary>
        public async Task<HttpResult<T>> PostAsync<T>(string url, string jsonContent, CancellationToken cancelToken)
        {
            HttpResult<T> result = new HttpResult<T>();
            StringContent content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
            try
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(HTTP_TIMEOUT));
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutCts.Token);

                using HttpResponseMessage response = await httpClient?.PostAsync(url, content,cts.Token)!;
                result.ResponseMessage = await response.Content.ReadAsStringAsync();
                result.Status = (int)response.StatusCode;
                if (response.IsSuccessStatusCode)
                {
                    var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    result.Data = JsonSerializer.Deserialize<T>(result.ResponseMessage, jsonOptions);
                }
            }
            catch (Exception ex)
            {
                LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, $"httpClient request excepition, url: {url}\r\nMessage: {ex.Message} {ex.StackTrace}");
                result.Status = (int)HttpStatusCode.ExpectationFailed;
            }
            return result;
        }

        public static string BuildRequestUrl(string ip, string requestPath)
        {
            // With an empty port, the ip is returned unchanged, without scheme or path.
            if (String.IsNullOrWhiteSpace(SERVER_PORT))
            {
                return ip;
            }
            return $"https://{ip}:{SERVER_PORT}/{requestPath}";
        }

        /// <summary>
        /// Certificates with no policy errors pass at once. Otherwise the server certificate must
        /// chain to the embedded certificates. A rejection throws CertInvalidException instead of
        /// returning false, and GetAsync maps that exception to 901.
        /// </summary>
        private static bool ServerCertificateValidationCallbackHandle(HttpRequestMessage message, X509Certificate2? certificate, X509Chain? serverChain, System.Net.Security.SslPolicyErrors errors)
        {
            if (errors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }
            if (certificate != null && VerifyProdCert(certificate))
            {
                return true;
            }
            throw new CertInvalidException();
        }


        /// <summary>
        /// Builds a chain for serverCert that trusts only the root and intermediate certificates
        /// embedded as resources. Expiry, time nesting and revocation are not checked. The
        /// certificate passes only if the chain builds and some element above the leaf is
        /// byte-for-byte one of the embedded certificates.
        /// </summary>
        private static bool VerifyProdCert(X509Certificate2 serverCert)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var certResourceName = FindResourceName(assembly, "rca_prod.crt");
            var icaResourceName = FindResourceName(assembly, "ica_prod.crt");
            X509Certificate2 rootCert = LoadCertificateFromResource(certResourceName);
            X509Certificate2 icaCert = LoadCertificateFromResource(icaResourceName);
            // If either certificate resource cannot be loaded, the certificate is rejected.
            if (icaCert == null || rootCert == null) return false;

            var customerRootCerts = new X509Certificate2Collection()
            {
                rootCert,
                icaCert,
            };

            using X509Chain x509Chain = new X509Chain();
            x509Chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            x509Chain.ChainPolicy.CustomTrustStore.AddRange(customerRootCerts);
            // Both embedded certificates are also added as extra intermediates, so the chain can
            // be completed even when the server sends only its leaf certificate.
            x509Chain.ChainPolicy.ExtraStore.AddRange(customerRootCerts);
            x509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.IgnoreCtlNotTimeValid | X509VerificationFlags.IgnoreNotTimeNested;
            x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            var res = x509Chain.Build(serverCert);
            var match = false;
            // Element 0 is the server's own certificate, so the search starts at 1. For a chain
            // leaf to ica to root, element 1 is the intermediate; if it matches the embedded one,
            // the result is true.
            if (res && x509Chain.ChainElements.Count > 1)
            {
                for (int i = 1; i < x509Chain.ChainElements.Count; i++)
                {
                    var chainCert = x509Chain.ChainElements[i].Certificate;
                    // RawData is compared byte for byte, so a different certificate with the same
                    // subject name does not match.
                    if (customerRootCerts.Cast<X509Certificate2>().Any(c => c.RawData.AsSpan().SequenceEqual(chainCert.RawData)))
                    {
                        match = true;
                        break;
                    }
                }
            }
            return res && match;
        }

        /// <summary>
        /// Manifest resource names carry a namespace prefix, such as "Some.Namespace.rca_prod.crt",
        /// so the match is a case-insensitive suffix. The first match wins, and null is returned if
        /// nothing matches.
        /// </summary>
        private static string? FindResourceName(Assembly assembly, string resourceFileName)
        {
            var resourceNames = assembly.GetManifestResourceNames();
            foreach (var resourceName in resourceNames)
            {
                if (resourceName.EndsWith(resourceFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return resourceName;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the whole embedded resource into a buffer sized by the stream length and parses it
        /// as a certificate. A missing resource gives null.
        /// </summary>
        private static X509Certificate2 LoadCertificateFromResource(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                return null;
            }
            byte[] certData = new byte[stream.Length];
            stream.Read(certData, 0, (int)stream.Length);
            return new X509Certificate2(certData);
        }

        /// <summary>
        /// Computes SHA_512(SHA_512(password) + loginId). The default empty password is hashed the
        /// same way.
        /// </summary>
        private static string GetHashPassword(string password, string loginId)
        {
            return HashEncryptionHelper.SHA_512(HashEncryptionHelper.SHA_512(password) + loginId);
        }
    }

    /// <summary>
    /// Values are banded: 1000 to 1100 for progress, 1101 to 1199 for success, 1200 to 2199 for
    /// failures and 10000 to 10200 for cancellations, followed by single codes at 50000, 60000 and
    /// 90000.
    /// </summary>
    public enum MessageCodes
    {
        //server progress 1000-1100

        /// <summary>
        /// client waiting
        /// </summary>
        WAITING_FOR_CONNECTION = 1000,
        /// <summary>
        /// upload data
        /// </summary>
        UPLOADING = 1001,
        /// <summary>
        /// download data
        /// </summary>
        DOWNLOADING = 1002,
        /// <summary>
        /// "Runtime is stopping"
        /// </summary>
        STOPPING_RUNTIME = 1003,
        /// <summary>
        /// "Runtime is starting"
        /// </summary>
        STARTING_RUNTIME = 1004,
        /// <summary>
        /// "Checking project compatibility"
        /// </summary>
        COMPATIBILITY_CHECKING = 1005,
        /// <summary>
        /// backing up data
        /// </summary>
        BACKING_UP_DATA = 1006,

        /// <summary>
        /// "updating HMI OS"
        /// </summary>
        UPDATING_OS = 1007,
        /// <summary>
        /// parse project to new version and install
        /// </summary>
        INSTALLING_PROJECT = 1008,

        RESTORING_DATA = 1010,
        RESTORING_OS = 1011,
        /// <summary>
        /// These are range markers, not states. PROGRESS_RANGE_START shares the value 1000 with
        /// WAITING_FOR_CONNECTION, so converting 1000 back to a name may return either one.
        /// </summary>
        PROGRESS_RANGE_START = 1000,
        PROGRESS_RANGE_END = 1100,

        //Success result 1101-1199
        /// <summary>
        /// operation success
        /// </summary>
        SUCCESSFUL = 1101,
        SUCCESSFUL_REBOOT = 1102,
        DOWNLOAD_PROJECT_SUCCESSFUL = 1103,

        DATA_RESTORED_SUCCESSFULLY = 1104,
        RESTORED_SUCCESSFULLY = 1105,
        LOGIN_SUCCESSFUL = 1106,
        

        //Failure result 1200-2199
        /// <summary>
        /// "Data transfer error"
        /// </summary>
        TRANSFER_ERROR = 1200,
        /// <summary>
        /// "Project is not compatible with this device"
        /// </summary>
        COMPATIBILITY_CHECK_FAILED = 1201,
        /// <summary>
        /// "Recovery data is in wrong version or does not exist."
        /// </summary>
        VERSION_CHECK_FAILED = 1202,
        /// <summary>
        /// "Recovery data is corrupted."
        /// </summary>
        INTEGRITY_CHECK_FAILED = 1203,
        /// <summary>
        /// WRONG_PARAMETER
        /// </summary>
        WRONG_PARAMETER = 1204,
        SERVER_IS_ABNORMAL = 1205,
        FILE_PARSING_ERROR = 1206,
        
        DOWNLOAD_PROJECT_FAILED = 1208,
        UPDATE_OS_FAILED = 1209,

        TRANSFER_PROGRESS_ABORTED = 1210,
        OPERATION_IN_PROGRESS = 1211,

        RESTORE_FAILED = 1212,
        RESTORE_FAILED_REBOOTING = 1213,
        LOGIN_ERROR = 1214,
        LOGIN_TIMEOUT = 1215,
        LOGIN_LOCKED = 1216,

        /// <summary>
        /// UNKNOWN_ERROR lies within the failure band.
        /// </summary>
        UNKNOWN_ERROR = 1999,

        //cancel transfer: 10000-10200
        /// <summary>
        /// "Source and target device are the same"
        /// </summary>
        NO_VALID_SETTINGS = 10001,
        CONNECT_FAILED = 10002,
        TARGET_WRONG_DEVICE = 10003,
        UPDATE_OS_CANCELED = 10004,

        /// <summary>
        /// "Error during data backup"
        /// </summary>
        BACKUP_FAILED = 10005,
        BACKUP_CANCELED = 10006,
        DOWNLOAD_PROJECT_CANCELED = 10007,

        RESTORE_CANCELED = 10008,

        //op requirement
        PROGRESS_RUNNING = 50000,

        // "已经到达url参数长度的限制。"
        REQUESTENTITYTOOLARGE = 60000,

        //cert invalid
        CERT_INVALID = 90000
    }
}
