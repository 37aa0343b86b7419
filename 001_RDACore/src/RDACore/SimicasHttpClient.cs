/*
 * Runs a single shared HTTP client for a remote VPN portal: it logs in, keeps the bearer token,
 * starts and stops VPN sessions, lists devices and projects, and sets up MQTT from server-supplied
 * settings. Login stores the token and the user name in static fields and starts two timers: one
 * for periodic network checks and one that probes token validity once per token lifetime. Requests
 * with a token go through the relogin wrappers, which on 401 or the on-demand status raise
 * ReLoginEvent and retry once. VPN start fills OpenVPNClient.Instance with a patched
 * configuration, and disconnect, logout and Dispose tear it and MQTT down. Login and VPN start are
 * each serialized by their own one-slot semaphore.
 */
using MQTTnet;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Siemens.Welrator.Hmi.Utah.S7DosWrapper;
using Siemens.Welrator.Hmi.LogonClipboard;

namespace Siemens.Welrator.Hmi.RDA.RDACore;

/// <summary>
/// Singleton client that overrides the base class hooks for login, client construction, certificate
/// checks and relogin-on-401, and adds the portal-specific VPN, device and MQTT calls.
/// </summary>
internal class SimicasHttpClient : BaseHttpClient
{
    /// <summary>
    /// Built once in the static constructor; the constructor is private, so Instance is the only
    /// way to reach it.
    /// </summary>
    private static readonly SimicasHttpClient instance;
    /// <summary>
    /// Hides the base timeout so both HttpClient instances built here use the raised minimum
    /// instead of the base value.
    /// </summary>
    protected static new readonly TimeSpan QUERY_HTTP_TIME_OUT;

    static SimicasHttpClient()
    {
        // Takes the larger of the base timeout and 15 seconds. For example, a base of 10 s gives
        // 15 s, and a base of 30 s stays 30 s.
        QUERY_HTTP_TIME_OUT = BaseHttpClient.QUERY_HTTP_TIME_OUT.Ticks >= TimeSpan.FromSeconds(15).Ticks ? BaseHttpClient.QUERY_HTTP_TIME_OUT : TimeSpan.FromSeconds(15); // at least 15 second
        // Runs after the timeout is set, so the constructor already sees the final value.
        instance = new SimicasHttpClient();
    }

    public override string Host
    {
        get => httpHost;
        set
        {
            // Setting the host also recomputes whether it is the public portal host, which
            // ValidateSIMICASCertificate uses to pick local certificates, and rebuilds the
            // token-less client so later calls reach the new host.
            httpHost = value;
            isServerPublic = string.Equals(httpHost, "https://www.remote-portal.example");
            // create vpn new http client with new host
            CreateHttpClientNoHeader();
        }
    }

    /// <summary>
    /// One slot, so overlapping StartVpn calls run one after another and cannot interleave writes
    /// to OpenVPNClient.Instance.
    /// </summary>
    private SemaphoreSlim vpnStartConcurrentLimiter = new(1, 1);
    /// <summary>
    /// One slot, so concurrent Login calls cannot race on the shared token, timers and MQTT client
    /// id.
    /// </summary>
    private SemaphoreSlim loginConcurrentLimiter = new(1, 1);
    private VpnInstance currentVpn;
    private Timer networkCheckTimer;
    private Timer accountLoginChecker;
    /// <summary>
    /// Static and set at login, so the kick handler can match MQTT topics against the logged-in
    /// user.
    /// </summary>
    private static string sourceUser = string.Empty;
    private static bool isTokenTimeout = false; // To avoid to many requests when token timeout. Will set true when receiving 401, and will set to false when login success.
    /// <summary>
    /// Cleared while GetVPNList runs so ResetTokenCheckTimer does nothing during that call, and
    /// restored in its finally block.
    /// </summary>
    private static bool neddRefreshCheckLoginTimer = true;

    private SimicasHttpClient()
    {
        // Assigns a new one-element list under the "kicked" key, replacing any handlers already
        // registered there.
        SimicasMqttClient.SimicasNoControlMqttMessageHandlers["kicked"] = [this.HandleKick()];
        // httpTokenHeader is the prefix placed before the token in the Authorization header value;
        // see CreateHttpClientWithHeaders.
        httpTokenHeader = SimicasHttpClientConst.SIMICAS_HEADER_TOKEN_HEADER_NAME;
        httpTokenNameHeader = "Authorization";
    }

    public static SimicasHttpClient Instance => instance;

    public static event EventsSignature.ReLoginHandler ReLoginEvent;
    public static event EventsSignature.AccountKicked AccountKickEvent;
    public static event EventsSignature.NetworkQualityTest NetworkQualityEvent;

    public static bool IsTokenTimeout => isTokenTimeout;
    public static string SourceUser => sourceUser;
    /// <summary>
    /// Default lifetime of 43200 seconds (12 hours). GetTokenExpireSeconds replaces it from the
    /// token. Because it is static, a later token without the claim keeps the last value read.
    /// </summary>
    private static int tokenExpireSeconds = 60 * 60 * 12;

    public VpnInstance CurrentVpn { get => currentVpn; set => currentVpn = value; }

    /// <summary>
    /// Does the actual login work for Login, which holds the login semaphore and catches
    /// exceptions. It also cleans up a leftover VPN session, reads the token lifetime, and restarts
    /// both timers.
    /// </summary>
    protected override async Task DoLogin(string userName, string password, bool forceLogin, SimicasHttpResult<bool> result)
    {
        var listValue = new string[2] { string.Empty, string.Empty };
        // Skipped during a re-login after a token timeout. In that case no leftover VPN process is
        // looked for or killed.
        if (!isTokenTimeout)
        {
            // Returns two strings, a device code and an instance id, which are used below to
            // disconnect the leftover session on the server.
            listValue = await OpenVPNClient.KillRemainProcess();
        }

        sourceUser = userName; // use to filter MQTT message
        var content = GenerateSimicasLoginContent(userName, password, forceLogin);
        var requestString = "/open/api/v3/saas/pc/vpn/login";
        var loginResult = await this.CommonPostNoToken<SimicasHttpResult<string>>(requestString, content);
        // If ErrorCheck throws, the token, lifetime, timers and MQTT client id below keep their
        // earlier values, and Login turns the exception into a failed result.
        loginResult.ErrorCheck(requestString);
        result.Embedded = true;
        result.Status = loginResult.Status;
        result.Code = loginResult.Code;
        httpToken = loginResult.Embedded;
        // Must run before the timers are created, because the login checker period comes from the
        // value this call sets.
        GetTokenExpireSeconds(httpToken);
        isTokenTimeout = false;
        // Yields the user name, an underscore and the current Unix time in seconds, so each login
        // gets a new MQTT client id.
        SimicasMqttClient.ClientId = $"{userName}_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

        // The disconnect needs the new token, so it can only run after login. Both strings must be
        // non-empty, otherwise nothing is cleaned up.
        if (!string.IsNullOrEmpty(listValue[0]) && !string.IsNullOrEmpty(listValue[1]) && !isTokenTimeout)
        {
            var (deviceCode, instanceId) = (listValue[0], listValue[1]);
            var disVpnContent = new StringContent(JsonSerializer.Serialize(new { deviceCode, instanceId }), Encoding.UTF8, "application/json");
            var resultData = await this.CommonPostWithTokenNoException<SimicasHttpResult<bool>>("/open/api/v3/saas/pc/vpn/disconnect", disVpnContent);
            OpenVPNClient.Instance.DeleteRemainFile();
        }

        // Old timers are disposed first so that a repeated login does not leave two sets of
        // periodic checks running.
        networkCheckTimer?.Dispose();
        accountLoginChecker?.Dispose();
        // First network check after 30 seconds, then one every 3 minutes.
        networkCheckTimer = new Timer(async o => await CheckNetwork(o), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(3));
        // The first token check comes just after one lifetime has passed, then one per lifetime.
        // With a claim of 3600 the first probe runs at 3610 s, then one every hour.
        accountLoginChecker = new Timer(async o => await CheckLogin(o), null, TimeSpan.FromSeconds(tokenExpireSeconds + 10), TimeSpan.FromSeconds(tokenExpireSeconds));
    }

    /// <summary>
    /// Timer callback: measures network quality, adds MQTT liveness, and reports the result through
    /// NetworkQualityEvent.
    /// </summary>
    private async Task CheckNetwork(object state)
    {
        try
        {
            var networkQuality = await this.CheckNetwork();
            networkQuality.IsMqttStable = await SimicasMqttClient.IsMqttAlive();
            // Copies the delegate to a local so that an unsubscribe between the null check and the
            // call cannot cause a null invocation.
            EventsSignature.NetworkQualityTest handler = NetworkQualityEvent;
            if (handler != null)
            {
                handler(networkQuality);
            }
        }
        catch (Exception e)
        {
            var logInfo = $"Check network fail wirh error: {e.Message} {e.StackTrace}";
            LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, logInfo);
        }
    }

    /// <summary>
    /// Timer callback that probes the projects endpoint with the on-demand and normal reason codes.
    /// The returned flags choose between a kick and a token timeout.
    /// </summary>
    private async Task CheckLogin(object state)
    {
        try
        {
            // try to fetch project for check if token is valid
            var value = await CheckLogin("/open/api/v3/saas/pc/vpn/projects", new[] { (int)TokenInvalidReasonEnum.Ondemand, (int)TokenInvalidReasonEnum.Normal });
            // First flag: the VPN and MQTT are shut down and the checker stopped before
            // AccountKickEvent is raised with false.
            if (value[0])
            {
                OpenVPNClient.Instance.Dispose();
                await SimicasMqttClient.CloseClient();
                accountLoginChecker.Dispose();
                EventsSignature.AccountKicked handler = AccountKickEvent;
                if (handler == null)
                {
                    return;
                }

                handler(false);
            }
            else if (value[1])
            {
                accountLoginChecker.Dispose();
                isTokenTimeout = true;
                EventsSignature.AccountKicked handler = AccountKickEvent;
                if (handler == null)
                {
                    return;
                }

                handler(true);
            }
        }
        catch (Exception e)
        {
            var logInfo = $"CheckLogin fail wirh error: {e.Message} {e.StackTrace}";
            LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, logInfo);
        }
    }
    /// <summary>
    /// Reads the "du" claim as a lifetime in seconds. ReadJwtToken only parses the token and does
    /// not check its signature. A missing claim returns early and a parse failure is logged; in
    /// both cases the previous tokenExpireSeconds stays.
    /// </summary>
    private void GetTokenExpireSeconds(string token)
    {
        try
        {
            var handler = new JwtSecurityTokenHandler();
            var jwtSecurityToken = handler.ReadJwtToken(token);
            var expClaim = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "du");
            if (expClaim == null)
            {
                return;
            }

            tokenExpireSeconds = int.Parse(expClaim.Value);
        }
        catch (Exception e)
        {
            var message = $"Failed to fetch the token expiration, use the default 12 hours. The error message: {e.Message} {e.StackTrace}";
            LogFileHelper.Instance.WriteApplicationLog(LogTypeEnum.Error, message);
        }
    }

    /// <summary>
    /// Builds the client used for calls that carry no token. It disposes any previous instance,
    /// then creates a new one with TLS 1.2 or 1.3, cookies, the JSON content-type header from the
    /// custom handler, API version 3.0 and certificate checks done by ValidateSIMICASCertificate.
    /// </summary>
    protected override HttpClient CreateHttpClientNoHeader()
    {
        var configDic = new Dictionary<string, string>();
        // Add header for request
        configDic.Add("Content-type", "application/json");
        isServerPublic = string.Equals(httpHost, "https://www.remote-portal.example");
        var handler = new HttpClientCustomHeaderHandler(configDic)
        {
            SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            ClientCertificateOptions = ClientCertificateOption.Manual,
            UseCookies = true,
            ServerCertificateCustomValidationCallback = ValidateSIMICASCertificate
        };
        if (httpClient != null)
        {
            httpClient.Dispose();
        }
        httpClient = new HttpClient(handler)
        {
            Timeout = QUERY_HTTP_TIME_OUT
        };
        httpClient.DefaultRequestHeaders.Add("x-api-version", "3.0");
        return httpClient;
    }

    /// <summary>
    /// The first call builds the token-carrying client. Later calls keep that client and only swap
    /// its Authorization header to the current token, which Login relies on after each successful
    /// login.
    /// </summary>
    protected override HttpClient CreateHttpClientWithHeaders()
    {
        if (httpClientWithToken == null)
        {
            var configDic = new Dictionary<string, string>();
            // Add header for request
            configDic.Add("Content-type", "application/json");
            isServerPublic = string.Equals(httpHost, "https://www.remote-portal.example");
            var handler = new HttpClientCustomHeaderHandler(configDic)
            {
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                ClientCertificateOptions = ClientCertificateOption.Manual,
                UseCookies = true,
                ServerCertificateCustomValidationCallback = ValidateSIMICASCertificate
            };
            if (httpClientWithToken != null)
            {
                httpClientWithToken.Dispose();
            }
            httpClientWithToken = new HttpClient(handler)
            {
                Timeout = QUERY_HTTP_TIME_OUT
            };
            httpClientWithToken.DefaultRequestHeaders.Add("x-api-version", "3.0");
            httpClientWithToken.DefaultRequestHeaders.Add(httpTokenNameHeader, httpTokenHeader + httpToken);
        }
        else
        {
            // The old value is removed before the new one is added, otherwise the header would
            // hold two token values.
            httpClientWithToken.DefaultRequestHeaders.Remove(httpTokenNameHeader);
            httpClientWithToken.DefaultRequestHeaders.Add(httpTokenNameHeader, httpTokenHeader + httpToken);
        }
        return httpClientWithToken;
    }

    /// <summary>
    /// Encrypts the user name and password with the key extension before serializing userName,
    /// password and force. The body text uses the encoding from the constants class.
    /// </summary>
    private static StringContent GenerateSimicasLoginContent(string username, string password, bool forceLogin)
    {
        username = username.EncryptStringWithSimicasKey();
        password = password.EncryptStringWithSimicasKey();
        var data = new
        {
            userName = username,
            password = password,
            force = forceLogin
        };
        return new StringContent(JsonSerializer.Serialize(data), SimicasHttpClientConst.DO_LOGIN_ENCOER_TYPE_CONST,
            "application/json");
    }

    /// <summary>
    /// Builds the MQTT handler for kick messages. It only acts on topics with exactly five
    /// slash-separated segments whose fourth segment equals the logged-in user, and then raises
    /// AccountKickEvent with false.
    /// </summary>
    private Action<MqttApplicationMessageReceivedEventArgs> HandleKick()
    {
        return a =>
        {
            string topic = a.ApplicationMessage.Topic;
            if (string.IsNullOrEmpty(topic))
            {
                return;
            }
            string[] topicPath = topic.Split("/");
            if (topicPath.Length != 5)
            {
                return;
            }
            if (string.Equals(sourceUser, topicPath[3]))
            {
                AccountKickEvent?.Invoke(false);
            }
        };
    }

    /// <summary>
    /// Server certificate callback for both HTTP clients. When forceValidateCert is off, a
    /// connection is accepted only if the platform reported no policy errors. Otherwise the checks
    /// below either return true or throw.
    /// </summary>
    private bool ValidateSIMICASCertificate(HttpRequestMessage message, X509Certificate2 webCert,
        X509Chain chain,
        SslPolicyErrors errors)
    {
        if (!forceValidateCert)
        {
            return errors == SslPolicyErrors.None;
        }
        // Rejects a missing certificate or chain, and any server certificate outside its validity
        // window relative to local time.
        if (webCert == null || chain == null || webCert.NotBefore > DateTime.Now || webCert.NotAfter < DateTime.Now)
        {
            throw SimicasClientException.SIMICAS_EXCEPTION.InvalidSimicasCert;
        }
        isServerPublic = string.Equals(httpHost, "https://www.remote-portal.example");
        // Picks local certificates based on whether the host is the public portal. A null result
        // is rejected.
        var certs = webCert.GetLocalCertsSelective(!isServerPublic);
        if (certs == null)
        {
            throw SimicasClientException.SIMICAS_EXCEPTION.InvalidSimicasCert;
        }
        // lets do check order, if certificate not after is invalid
        if (certs.Any(cert => cert.NotBefore > DateTime.Now || cert.NotAfter < DateTime.Now) ||
             chain.ChainElements.Select(e => e.Certificate).Any(cert => cert.NotBefore > DateTime.Now ||
                                                                       cert.NotAfter < DateTime.Now))
        {
            throw SimicasClientException.SIMICAS_EXCEPTION.SimicasCertDateInvalid;
        }
        // check if server certification is valid by online verify
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        chain.ChainPolicy.ExtraStore.AddRange(certs);
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
        var valid = chain.Build(webCert);
        var certFind = false;
        // Accepts only if the first local certificate appears in the rebuilt chain, so a chain
        // that builds through some other root still fails.
        foreach (var element in chain.ChainElements.Select(e => e.Certificate))
        {
            if (Equals(certs[0], element))
            {
                certFind = true;
                break;
            }
        }
        if (valid & certFind)
        {
            return true;
        }

        throw SimicasClientException.SIMICAS_EXCEPTION.InvalidSimicasCert;
    }

    /// <summary>
    /// Sends a GET with the token. On 401 or the on-demand status it asks ReLoginEvent whether to
    /// log in again and retries once, or throws UserCancelLogin if the answer is no. With no
    /// subscriber the response is returned unchanged.
    /// </summary>
    protected override async Task<HttpResponseMessage> GetAsyncWithRelogin(string requestUri)
    {
        var response = await HttpClientWithToken.GetAsync(requestUri);

        if (ReLoginEvent != null)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized || (int)response.StatusCode == (int)TokenInvalidReasonEnum.Ondemand)
            {
                // Only a 401 marks the token as timed out. The on-demand status clears the flag.
                isTokenTimeout = response.StatusCode == HttpStatusCode.Unauthorized;
                var needLogin = ReLoginEvent((TokenInvalidReasonEnum)response.StatusCode);
                if (needLogin)
                {
                    return await HttpClientWithToken.GetAsync(requestUri);
                }
                else
                {
                    throw SimicasClientException.SIMICAS_EXCEPTION.UserCancelLogin;
                }
            }
        }
        return response;
    }

    /// <summary>
    /// POST counterpart of GetAsyncWithRelogin. It follows the same relogin rules and retries once
    /// with the same content object.
    /// </summary>
    protected override async Task<HttpResponseMessage> PostAsyncWithRelogin(string requestUri, HttpContent content)
    {
        var response = await HttpClientWithToken.PostAsync(requestUri, content);

        if (ReLoginEvent != null)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized || (int)response.StatusCode == (int)TokenInvalidReasonEnum.Ondemand)
            {
                isTokenTimeout = response.StatusCode == HttpStatusCode.Unauthorized;
                var needLogin = ReLoginEvent((TokenInvalidReasonEnum)response.StatusCode);
                if (needLogin)
                {
                    return await HttpClientWithToken.PostAsync(requestUri, content);
                }
                else
                {
                    throw SimicasClientException.SIMICAS_EXCEPTION.UserCancelLogin;
                }
            }
        }
        return response;
    }

    /// <summary>
    /// Empty input returns null rather than a result object, so callers must null-check. Otherwise
    /// it asks for page 0 with size 1 filtered by the code.
    /// </summary>
    public async Task<SimicasHttpResult<PageDevices>> GetDeviceByCode(string deviceCode)
    {
        if (string.IsNullOrEmpty(deviceCode))
        {
            return null;
        }
        return await GetDeviceList(deviceCode, null, null, 0, 1);
    }

    /// <summary>
    /// Fetches the MQTT settings with the token and stores the certificate. It starts the TLS
    /// client only when the protocol is exactly "ssl", and the plain client otherwise. Failures are
    /// returned in the result, not thrown.
    /// </summary>
    public async Task<SimicasHttpResult<bool>> GetMqttInfo()
    {
        var result = new SimicasHttpResult<bool>();
        try
        {
            var requestString = "/open/api/v3/saas/pc/vpn/configuration/mqtt";
            var mqttResult = await CommonGetWithRelogin<SimicasHttpResult<MqttConnectionInfo>>(requestString);
            mqttResult.ErrorCheck(requestString);
            SimicasMqttClient.IsMqttClientTlsProtocol = "ssl".Equals(mqttResult.Embedded.Protocol);
            SimicasMqttClient.CertString = mqttResult.Embedded.Certificate;
            await Task.Delay(2500); // wait for re-login if neeeded
            if (SimicasMqttClient.IsMqttClientTlsProtocol)
            {
                await SimicasMqttClient.InitMqttTLSClient(mqttResult.Embedded);
            }
            else
            {
                await SimicasMqttClient.InitMqttClient(mqttResult.Embedded);
            }
            result.Status = System.Net.HttpStatusCode.OK;
            result.Embedded = true;
            result.Code = mqttResult.Code;
        }
        catch (Exception e)
        {
            LogFileHelper.Instance.WriteApplicationLog(LogTypeEnum.Error, LogFileHelper.GetErrorInfo(e));
            result.Embedded = false;
            result.Message = e.InnerException == null ? e.Message : e.InnerException.Message;
            if (e is SimicasClientException simicasClientException)
            {
                result.ErrorCode = simicasClientException.ErrorCode;
            }
            // A failure with a status still reading OK is reported as ExpectationFailed, so
            // callers do not see success. The other methods here use the same rule.
            if (result.Status == System.Net.HttpStatusCode.OK)
                result.Status = System.Net.HttpStatusCode.ExpectationFailed;
        }
        return result;
    }

    /// <summary>
    /// Lists VPN instances without a token, and keeps token-timer resets off for the length of the
    /// call.
    /// </summary>
    public async Task<SimicasHttpResult<List<VpnInstance>>> GetVPNList()
    {
        var result = new SimicasHttpResult<List<VpnInstance>>();
        try
        {
            neddRefreshCheckLoginTimer = false;
            string requestString = "/open/api/v3/saas/pc/vpn/list";
            result = await this.CommonGetNoToken<SimicasHttpResult<List<VpnInstance>>>(requestString);
            result.ErrorCheck(requestString);
        }
        catch (Exception e)
        {
            LogFileHelper.Instance.WriteApplicationLog(LogTypeEnum.Error, LogFileHelper.GetErrorInfo(e));
            result.Message = e.InnerException == null ? e.Message : e.InnerException.Message;
            if (e is SimicasClientException simicasClientException)
            {
                result.ErrorCode = simicasClientException.ErrorCode;
            }
            if (result.Status == System.Net.HttpStatusCode.OK)
                result.Status = System.Net.HttpStatusCode.ExpectationFailed;
        }
        finally
        {
            neddRefreshCheckLoginTimer = true;
        }
        return result;
    }

    /// <summary>
    /// Serializes logins, runs DoLogin, and refreshes the token-carrying client only when the
    /// request succeeded. Every exception becomes a failed result.
    /// </summary>
    public override async Task<SimicasHttpResult<bool>> Login(string userName, string password, bool forceLogin)
    {
        await loginConcurrentLimiter.WaitAsync();
        var result = new SimicasHttpResult<bool>();
        try
        {
            await DoLogin(userName, password, forceLogin, result);
            if (result.HttpRequestSuccess)
            {
                CreateHttpClientWithHeaders();
            }
        }
        catch (Exception e)
        {
            result.Embedded = false;
            result.Message = e.InnerException == null ? e.Message : e.InnerException.Message;

            LogFileHelper.Instance.WriteApplicationLog(LogTypeEnum.Error, LogFileHelper.GetErrorInfo(e));

            if (e is SimicasClientException simicasClientException)
            {
                result.ErrorCode = simicasClientException.ErrorCode;
                // An "already logged in" error code is reported to callers as the wrong-password
                // detail code.
                if (simicasClientException.ErrorCode == (int)SimicasErrorCodeEnum.USER_LOGGED_IN_ALREADY)
                {
                    result.ErrorCode = (int)SimicasDetailError.LOGIN_FAIL_PASSWORD_WRONG;
                }
            }
            if (result.Status == System.Net.HttpStatusCode.OK)
                result.Status = System.Net.HttpStatusCode.ExpectationFailed;
        }
        finally
        {
            loginConcurrentLimiter.Release();
        }

        // Shortens any account-locked message to its fixed prefix and drops the text after it.
        if (!string.IsNullOrEmpty(result.Message) && result.Message.Contains("Account locked, remaining"))
        {
            result.Message = "Account locked, remaining";
        }
        return result;
    }

    /// <summary>
    /// Builds the device query by hand. For example, page 0, size 1 and code "A B" give
    /// ?page=0&amp;size=1&amp;deviceNameOrCode=A%20B. Only the name or code is escaped; customer
    /// and project ids are appended as given.
    /// </summary>
    public override async Task<SimicasHttpResult<PageDevices>> GetDeviceList(string deviceCodeOrName, string customerId, string projectId, int page, int size)
    {
        var result = new SimicasHttpResult<PageDevices>();
        try
        {
            var sb = new StringBuilder();
            sb.Append("/open/api/v3/saas/pc/vpn/devices")
                .Append("?page=").Append(page)
                .Append("&size=").Append(size);
            if (!string.IsNullOrEmpty(deviceCodeOrName))
            {
                sb.Append("&deviceNameOrCode=").Append(Uri.EscapeDataString(deviceCodeOrName));
            }
            if (!string.IsNullOrEmpty(customerId))
            {
                sb.Append("&customerId=").Append(customerId);
            }
            if (!string.IsNullOrEmpty(projectId))
            {
                sb.Append("&projectId=").Append(projectId);
            }
            result = await this.CommonGetWithRelogin<SimicasHttpResult<PageDevices>>(sb.ToString());
            result.ErrorCheck(sb.ToString());
            // If the server lists the locally connected device with its VPN state off while the
            // local VPN is still open, the local VPN is disposed to match the server.
            var any = result.Embedded?.Records?.IsNotEmpty() ?? false;
            if (any)
            {
                var b = result.Embedded.Records.FirstOrDefault(r =>
                    string.Equals(r.DeviceCode, OpenVPNClient.Instance.CurrentDeviceCode));
                if (b != null && OpenVPNClient.Instance.VpnOpen && !b.VpnState)
                {
                    OpenVPNClient.Instance.Dispose();
                }
            }
        }
        catch (Exception e)
        {
            LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, LogFileHelper.GetErrorInfo(e));
            if (e is SimicasClientException simicasClientException)
            {
                result.ErrorCode = simicasClientException.ErrorCode;
            }
            result.Message = e.InnerException == null ? e.Message : e.InnerException.Message;
            if (result.Status == System.Net.HttpStatusCode.OK)
                result.Status = System.Net.HttpStatusCode.ExpectationFailed;
        }
        return result;
    }

    /// <summary>
    /// Fetches customers with their projects through the relogin GET, and returns failures in the
    /// result.
    /// </summary>
    public async Task<SimicasHttpResult<List<Customer>>> GetProjects()
    {
        var result = new SimicasHttpResult<List<Customer>>();
        try
        {
            string requestString = "/open/api/v3/saas/pc/vpn/projects";
            result = await this.CommonGetWithRelogin<SimicasHttpResult<List<Customer>>>(requestString);
            result.ErrorCheck(requestString);
        }
        catch (Exception e)
        {
            LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, LogFileHelper.GetErrorInfo(e));
            result.Message = e.InnerException == null ? e.Message : e.InnerException.Message;
            if (e is SimicasClientException simicasClientException)
            {
                result.ErrorCode = simicasClientException.ErrorCode;
            }
            if (result.Status == System.Net.HttpStatusCode.OK)
                result.Status = System.Net.HttpStatusCode.ExpectationFailed;
        }
        return result;
    }

    /// <summary>
    /// Pushes the next token check back to a full lifetime plus 10 seconds from now. It does this
    /// only when a checker exists, a token is held, and GetVPNList is not running.
    /// </summary>
    public void ResetTokenCheckTimer()
    {
        try
        {
            if (accountLoginChecker != null && !string.IsNullOrEmpty(httpToken) && neddRefreshCheckLoginTimer)
            {
                accountLoginChecker.Dispose();
                accountLoginChecker = new Timer(async o => await CheckLogin(o), null, TimeSpan.FromSeconds(tokenExpireSeconds + 10), TimeSpan.FromSeconds(tokenExpireSeconds));
            }
        }
        catch (Exception e)
        {
            var logInfo = $"reset accountLoginChecker with error: {e.Message} {e.StackTrace}";
            LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, logInfo);
        }
    }

    /// <summary>
    /// Asks the server to connect a device, checks the certificate in the returned configuration,
    /// adapts the configuration on Windows 10 or later, and hands it to OpenVPNClient.Instance. The
    /// instance id is null when no CurrentVpn is set.
    /// </summary>
    public async Task<SimicasHttpResult<VpnCredential>> StartVpn(string deviceCode)
    {
        await vpnStartConcurrentLimiter.WaitAsync();
        var result = new SimicasHttpResult<VpnCredential>();
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(new
            {
                deviceCode,
                instanceId = CurrentVpn?.InstanceId
            }), Encoding.UTF8, "application/json");
            var requestString = "/open/api/v3/saas/pc/vpn/connect";
            result = await this.CommonPostWithRelogin<SimicasHttpResult<VpnCredential>>(requestString, content);
            result.ErrorCheck(requestString);
            var vpnConf = result.Embedded.Content;
            // On an invalid certificate the session just opened on the server is disconnected
            // before throwing, so the server does not keep it open.
            if (!vpnConf.ValidateVPNCert())
            {
                var stopVpnContent = new StringContent(JsonSerializer.Serialize(new
                {
                    deviceCode,
                    instanceId = CurrentVpn?.InstanceId
                }), Encoding.UTF8, "application/json");
                await this.CommonPostWithTokenNoException<SimicasHttpResult<bool>>("/open/api/v3/saas/pc/vpn/disconnect", stopVpnContent);
                throw SimicasClientException.SIMICAS_EXCEPTION.OpenVpnCertInvalid;
            }
            if (OperatingSystem.IsWindowsVersionAtLeast(10))
            {
                // Replaces the file reference for credentials with an inline block holding the
                // user name and password returned by the server.
                vpnConf = vpnConf.Replace("auth-user-pass /etc/openvpn/client/up",
                    $"<auth-user-pass>{Environment.NewLine}" +
                    $"{result.Embedded.UserName}{Environment.NewLine}" +
                    $"{result.Embedded.Password}{Environment.NewLine}" +
                    $"</auth-user-pass>");
                // A new management password is generated on each start.
                OpenVPNClient.ManagementPassword = Guid.NewGuid().ToString();
                // Appends the management interface, script permission level 2, the up script, and
                // keep-alive directives: ping every 5 s and restart after 30 s without a reply.
                vpnConf = vpnConf +
                          $"{Environment.NewLine}" +
                          $"management{OpenVPNClient.MangerHost}{OpenVPNClient.ManagerPort}\"{OpenVPNClient.Instance.ManageMentInterfacePassFilePath}\"" +
                          $"{Environment.NewLine}" +
                          $"script-security 2" +
                          $"{Environment.NewLine}" +
                          $"up \"{OpenVPNClient.Instance.UpScriptFilePath}\"" +
                          $"{Environment.NewLine}" +
                          $"persist-tun" +
                          $"{Environment.NewLine}" +
                          $"ping 5" +
                          $"{Environment.NewLine}" +
                          $"ping-restart 30";
            }
            // Stored only after all checks pass. On any exception, OpenVPNClient.Instance keeps
            // its previous configuration and device.
            OpenVPNClient.Instance.VpnConf = vpnConf;
            OpenVPNClient.Instance.CurrentDeviceCode = deviceCode;
            OpenVPNClient.Instance.CurrentInstanceId = CurrentVpn?.InstanceId;
        }
        catch (Exception e)
        {
            LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, LogFileHelper.GetErrorInfo(e));
            result.Embedded = null;
            result.Message = e.InnerException == null ? e.Message : e.InnerException.Message;
            if (e is SimicasClientException simicasClientException)
            {
                result.ErrorCode = simicasClientException.ErrorCode;
            }
            if (result.Status == System.Net.HttpStatusCode.OK)
                result.Status = System.Net.HttpStatusCode.ExpectationFailed;
        }
        finally
        {
            vpnStartConcurrentLimiter.Release();
        }
        return result;
    }

    /// <summary>
    /// Stops both timers, the VPN and MQTT in that order. The first exception ends the remaining
    /// steps and is only logged; for example, timers that were never created stop it at the first
    /// step.
    /// </summary>
    public async Task Dispose()
    {
        try
        {
            networkCheckTimer.Dispose();
            accountLoginChecker.Dispose();
            OpenVPNClient.Instance.Dispose();
            await SimicasMqttClient.CloseClient();
        }
        catch (Exception e)
        {
            var logInfo = $"Try to dispose MQTT and openvpn fail: {e.Message} {e.StackTrace}";
            LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, logInfo);
        }
    }

    /// <summary>
    /// Posts logout with the token and clears the token only after ErrorCheck passes. The finally
    /// block always runs Dispose, so the timers, VPN and MQTT are torn down even when logout fails.
    /// </summary>
    public override async Task<SimicasHttpResult<bool>> LogOut()
    {
        var result = new SimicasHttpResult<bool>();
        var content = new StringContent(JsonSerializer.Serialize(string.Empty), Encoding.UTF8,
            "application/json");
        try
        {
            var requestString = "/open/api/v3/saas/pc/vpn/logout";
            result = await this.CommonPostWithToken<SimicasHttpResult<bool>>
                    (requestString, content);
            result.Embedded = true;
            result.ErrorCheck(requestString);
            httpToken = string.Empty;
        }
        catch (Exception e)
        {
            LogFileHelper.Instance.WriteApplicationLog(LogTypeEnum.Error, LogFileHelper.GetErrorInfo(e));
            result.Embedded = false;
            result.Message = e.InnerException == null ? e.Message : e.InnerException.Message;
            if (e is SimicasClientException simicasClientException)
            {
                result.ErrorCode = simicasClientException.ErrorCode;
            }
        }
        finally
        {
            await Dispose();
        }
        return result;
    }

    /// <summary>
    /// Tells the server to disconnect a device. When needIgnoreReloginEvent is set, the
    /// no-exception post is used and success with code 1 is reported whatever the server answers.
    /// Otherwise the relogin path and ErrorCheck decide the result.
    /// </summary>
    public async Task<SimicasHttpResult<bool>> DisconnectVpn(string deviceCode, string instanceId, bool needIgnoreReloginEvent)
    {
        var result = new SimicasHttpResult<bool>();
        var content = new StringContent(JsonSerializer.Serialize(new
        {
            deviceCode,
            instanceId
        }), Encoding.UTF8, "application/json");
        try
        {
            if (needIgnoreReloginEvent)
            {
                await this.CommonPostWithTokenNoException<SimicasHttpResult<bool>>("/open/api/v3/saas/pc/vpn/disconnect", content);
                result.Status = HttpStatusCode.OK;
                result.Embedded = true;
                result.Code = 1;
            }
            else
            {
                var requestString = "/open/api/v3/saas/pc/vpn/disconnect";
                result = await this.CommonPostWithRelogin<SimicasHttpResult<bool>>
                    (requestString, content);
                result.ErrorCheck(requestString);
            }
            // The local VPN is closed only when it is open for the same device code. The network
            // wait that follows is logged on failure and does not change the result.
            if (OpenVPNClient.Instance.VpnOpen && string.Equals(deviceCode, OpenVPNClient.Instance.CurrentDeviceCode))
            {
                try
                {
                    OpenVPNClient.Instance.Dispose();
                    await SimicasHttpClientExtension.IsNetworkAvailable(httpHost, 5, 10u);
                }
                catch (Exception e)
                {
                    var message = $"Dispose vpn fail with error: {e.Message} {e.StackTrace}";
                    LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, message);
                }
            }
        }
        catch (Exception e)
        {
            result.Embedded = false;
            result.Message = e.InnerException == null ? e.Message : e.InnerException.Message;
            if (e is SimicasClientException simicasClientException)
            {
                result.ErrorCode = simicasClientException.ErrorCode;
            }
            if (result.Status == System.Net.HttpStatusCode.OK)
                result.Status = System.Net.HttpStatusCode.ExpectationFailed;
        }
        return result;
    }
}
