/*
 * Abstract base for a JSON-over-HTTP client: a subclass supplies the two HttpClient instances, the
 * login logic and the relogin-aware GET/POST, and this class wraps those into typed calls that
 * build the URL from host, port and path, parse the reply body into an HttpResult subtype and copy
 * the HTTP status code onto it. The helpers come in throwing and null-returning forms, and every
 * form sets the shared networkOffline flag when the transport fails. CheckLogin maps selected
 * status codes to flags, while CheckNetwork and the two loss-rate helpers probe reachability by
 * counting failed requests or pings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Diagnostics;

namespace Siemens.Welrator.Hmi.RDA.RDACore;

internal abstract class BaseHttpClient
{
    protected static readonly TimeSpan QUERY_HTTP_TIME_OUT= TimeSpan.FromSeconds(4);

    /// <summary>
    /// Health flags shared by all helpers; the request helpers here only ever set networkOffline to
    /// true, and nothing in this class clears it again.
    /// </summary>
    protected bool networkOffline = false;
    protected bool networkUnstable = false;
    protected bool networkHighLatency = false;

    protected bool webServerOffline = false;
    protected bool webServerUnstable = false;

    protected System.Net.Http.HttpClient? httpClient = null;
    protected System.Net.Http.HttpClient? httpClientWithToken = null;
    protected string httpHost = string.Empty;
    protected string httpPort = string.Empty;
    protected string httpTokenHeader = string.Empty;
    protected string httpToken = string.Empty;
    protected string httpTokenNameHeader = string.Empty;
    protected bool isServerPublic = true;
    /// <summary>
    /// Used for every reply: property matching ignores case and public fields are filled as well as
    /// properties.
    /// </summary>
    protected JsonSerializerOptions jsonDeserialOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    protected bool forceValidateCert = true;

    protected BaseHttpClient()
    {
    }

    public virtual string Host
    {
        get { return httpHost; }
        set { httpHost = value; }
    }
    
    public virtual string Port
    {
        get { return httpPort; }
        set { httpPort = value; }
    }

    public virtual string TokenPrefix
    {
        set { httpTokenHeader = value; }
    }

    public virtual string Token
    {
        get
        {
            // Falls back to an empty string so callers never see null, even if a subclass stores
            // null in httpToken.
            return httpToken ?? string.Empty;
        }
    }
    
    public virtual string TokenHeaderName
    {
        get { return httpTokenNameHeader; }
        set { httpTokenNameHeader = value; }
    }

    /// <summary>
    /// Factories a subclass must supply; the HttpClient and HttpClientWithToken properties call
    /// them whenever the matching field is still null.
    /// </summary>
    protected abstract System.Net.Http.HttpClient CreateHttpClientNoHeader();
    protected abstract System.Net.Http.HttpClient CreateHttpClientWithHeaders();
    /// <summary>
    /// The result object is passed in and filled by the subclass, not returned.
    /// </summary>
    protected abstract Task DoLogin(string userName, string password, bool forceLogin, SimicasHttpResult<bool> result);
    protected abstract Task<HttpResponseMessage> GetAsyncWithRelogin(string requestUri);
    protected abstract Task<HttpResponseMessage> PostAsyncWithRelogin(string requestUri, HttpContent content);
    public abstract Task<SimicasHttpResult<bool>> Login(string userName, string password, bool forceLogin);
    public abstract Task<SimicasHttpResult<PageDevices>> GetDeviceList(string deviceCode, string customerId, string projectId, int page, int size);
    public abstract Task<SimicasHttpResult<bool>> LogOut();

    protected virtual System.Net.Http.HttpClient HttpClient
    {
        get
        {
            // A client stored in the field wins; otherwise the factory's client is returned. This
            // getter does not store it, so any caching is up to the subclass.
            if(httpClient != null)
                return httpClient;
            return CreateHttpClientNoHeader();
        }
    }

    protected virtual System.Net.Http.HttpClient HttpClientWithToken
    {
        get
        {
            if (httpClientWithToken != null)
                return httpClientWithToken;
            return CreateHttpClientWithHeaders();
        }
    }

    public virtual bool ForceValidateCert
    {
        set { forceValidateCert = value; }
    }

    protected async Task<R> CommonGetWithRelogin<R>(String path) where R : HttpResult
    {
        try
        {
            using var response = await GetAsyncWithRelogin(httpHost + ":" + httpPort + path);
            JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // If the body is the JSON literal null, res is null and the next line throws
            // NullReferenceException, which the general catch reports as SimicasResponseInvalid.
            R res = JsonSerializer.Deserialize<R>(document, jsonDeserialOptions);
            document.Dispose();
            // The status is taken from the HTTP response, not from the body, so callers can tell
            // e.g. 401 from 200 even when both bodies parse.
            res.Status = response.StatusCode;
            response.Dispose();
            return res;
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            networkOffline = true;
            throw SimicasClientException.SIMICAS_EXCEPTION.NetworkError;
        }
        catch (Exception e)
        {
            if (e is SimicasClientException)    //whitelist
                throw;
            throw SimicasClientException.SIMICAS_EXCEPTION.SimicasResponseInvalid;
        }
    }

    /// <summary>
    /// Unlike the relogin variant, this catch-all has no whitelist, so a SimicasClientException
    /// raised inside becomes SimicasResponseInvalid. The token-bearing client is used as is and an
    /// expired token is not renewed here.
    /// </summary>
    protected async Task<R> CommonGetWithToken<R>(String path) where R: HttpResult
    {
        try
        {
            using var response = await HttpClientWithToken.GetAsync(httpHost + ":" + httpPort + path);
            JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            R res = JsonSerializer.Deserialize<R>(document, jsonDeserialOptions);
            document.Dispose();
            res.Status = response.StatusCode;
            response.Dispose();
            return res;
        }   
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            networkOffline = true;
            throw SimicasClientException.SIMICAS_EXCEPTION.NetworkError;
        }
        catch (Exception)
        {
            throw SimicasClientException.SIMICAS_EXCEPTION.SimicasResponseInvalid;
        }
    }

    /// <summary>
    /// Same as CommonGetWithToken but through the client without auth headers, for endpoints that
    /// need no token.
    /// </summary>
    protected async Task<R> CommonGetNoToken<R>(String path) where R: HttpResult
    {
        try
        {
            using var response = await HttpClient.GetAsync(httpHost + ":" + httpPort + path);
            JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            R res = JsonSerializer.Deserialize<R>(document, jsonDeserialOptions);
            document.Dispose();
            res.Status = response.StatusCode;
            response.Dispose();
            return res;
        }   
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            networkOffline = true;
            throw SimicasClientException.SIMICAS_EXCEPTION.NetworkError;
        }
        catch (Exception)
        {
            throw SimicasClientException.SIMICAS_EXCEPTION.SimicasResponseInvalid;
        }
    }

    /// <summary>
    /// Null-returning variant: callers get null both for transport failure and for an unparsable
    /// body, and only the transport case flags networkOffline, which is the only way to tell the
    /// two apart afterwards.
    /// </summary>
    protected async Task<R?> CommonGetNoTokenNoException<R>(String path) where R: HttpResult
    {
        try
        {
            using var response = await HttpClient.GetAsync(httpHost + ":" + httpPort + path);
            JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            R res = JsonSerializer.Deserialize<R>(document, jsonDeserialOptions);
            document.Dispose();
            res.Status = response.StatusCode;
            response.Dispose();
            return res;
        }	
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            networkOffline = true;
            return null;
        }
        catch (Exception)
        {
            return null;
        }		
    }

    /// <summary>
    /// Null-returning GET with the token client; the reply is not checked for auth failure, so a
    /// 401 with a parsable body still comes back as a result with Status 401.
    /// </summary>
    protected async Task<R?> CommonGetWithTokenNoException<R>(String path) where R: HttpResult
    {
        try
        {
            using var response = await HttpClientWithToken.GetAsync(httpHost + ":" + httpPort + path);
            JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            R res = JsonSerializer.Deserialize<R>(document, jsonDeserialOptions);
            document.Dispose();
            res.Status = response.StatusCode;
            response.Dispose();
            return res;
        }	
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            networkOffline = true;
            return null;
        }
        catch (Exception)
        {
            return null;
        }		
    }

    /// <summary>
    /// Null-returning POST with the token client; content is sent as given, and its disposal is
    /// left to the caller.
    /// </summary>
    protected async Task<R?> CommonPostWithTokenNoException<R>(String path, HttpContent content) where R: HttpResult
    {
        try
        {
            using var response = await HttpClientWithToken.PostAsync(httpHost + ":" + httpPort + path, content);
            JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            R res = JsonSerializer.Deserialize<R>(document, jsonDeserialOptions);
            document.Dispose();
            res.Status = response.StatusCode;
            response.Dispose();
            return res;
        }	
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            networkOffline = true;
            return null;
        }
        catch (Exception)
        {
            return null;
        }		
    }

    /// <summary>
    /// Null-returning POST without auth headers, e.g. for calls made before a token exists.
    /// </summary>
    protected async Task<R?> CommonPostWithNoTokenNoException<R>(String path, HttpContent content) where R: HttpResult
    {
        try
        {
            using var response = await HttpClient.PostAsync(httpHost + ":" + httpPort + path, content);
            JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            R res = JsonSerializer.Deserialize<R>(document, jsonDeserialOptions);
            document.Dispose();
            res.Status = response.StatusCode;
            response.Dispose();
            return res;
        }	
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            networkOffline = true;
            return null;
        }
        catch (Exception)
        {
            return null;
        }		
    }

    /// <summary>
    /// POST counterpart of CommonGetWithRelogin: the subclass may log in again and retry, and its
    /// SimicasClientException passes through unchanged.
    /// </summary>
    protected async Task<R> CommonPostWithRelogin<R>(String path, HttpContent content) where R: HttpResult
    {
        try
        {
            using var response = await PostAsyncWithRelogin(httpHost + ":" + httpPort + path, content);
            JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            R res = JsonSerializer.Deserialize<R>(document, jsonDeserialOptions);
            document.Dispose();
            res.Status = response.StatusCode;
            response.Dispose();
            return res;
        }	
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            networkOffline = true;
            throw SimicasClientException.SIMICAS_EXCEPTION.NetworkError;
        }
        catch (Exception e)
        {
            if (e is SimicasClientException)    //whitelist
                throw;
            throw SimicasClientException.SIMICAS_EXCEPTION.SimicasResponseInvalid;
        }
    }

    /// <summary>
    /// Throwing POST with the token client; every non-transport failure, including ones raised by
    /// the subclass, is reported as SimicasResponseInvalid.
    /// </summary>
    protected async Task<R> CommonPostWithToken<R>(String path, HttpContent content) where R: HttpResult
    {
        try
        {
            using var response = await HttpClientWithToken.PostAsync(httpHost + ":" + httpPort + path, content);
            JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            R res = JsonSerializer.Deserialize<R>(document, jsonDeserialOptions);
            document.Dispose();
            res.Status = response.StatusCode;
            response.Dispose();
            return res;
        }	
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            networkOffline = true;
            throw SimicasClientException.SIMICAS_EXCEPTION.NetworkError;
        }
        catch (Exception)
        {
            throw SimicasClientException.SIMICAS_EXCEPTION.SimicasResponseInvalid;
        }
    }

    /// <summary>
    /// Throwing POST with the header-free client, with the same two exception outcomes as
    /// CommonPostWithToken.
    /// </summary>
    protected async Task<R> CommonPostNoToken<R>(String path, HttpContent content) where R: HttpResult
    {
        try
        {
            using var response = await HttpClient.PostAsync(httpHost + ":" + httpPort + path, content);
            JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            R res = JsonSerializer.Deserialize<R>(document, jsonDeserialOptions);
            document.Dispose();
            res.Status = response.StatusCode;
            response.Dispose();
            return res;
        }	
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            networkOffline = true;
            throw SimicasClientException.SIMICAS_EXCEPTION.NetworkError;
        }
        catch (Exception)
        {
            throw SimicasClientException.SIMICAS_EXCEPTION.SimicasResponseInvalid;
        }
    }

    /// <summary>
    /// Returns one flag per given status code, true where the probe GET came back with that code.
    /// Example: CheckLogin(path, 401, 403) answered with 403 gives [false, true]. The body is not
    /// read. On any exception every flag stays false, and only the health flags show why.
    /// </summary>
    protected async Task<bool[]> CheckLogin(String path, params int[] invalidHttpStatusCodes)
    {
        bool[] result = new bool[invalidHttpStatusCodes.Length];
        // The map goes from status code to the positions it holds in the argument list, so a code
        // passed twice marks both of its positions.
        var codeMap = SimicasHttpClientExtension.ConvertToMultiIndexValueMap(invalidHttpStatusCodes);
        try
        {
            using var response = await HttpClientWithToken.GetAsync(httpHost + ":" + httpPort + path);
            int code = (int)response.StatusCode;
            if (codeMap.ContainsKey(code))
            {
                var index = codeMap[code];
                if (index.IsNotEmpty())
                    index.ForEach(i => result[i] = true);
            }
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            networkOffline = true;
        }
        catch (Exception)
        {
            // Any non-transport failure here is counted as the web server being offline, not as a
            // bad response.
            webServerOffline = true;
        }		
        return result;
    }

    /// <summary>
    /// Probes httpHost itself as a URL. Example: a loss rate of 0.2 exceeds 0.1, so
    /// webServerUnstable becomes true and the quality is built as (false, 0.8, average latency in
    /// ms).
    /// </summary>
    protected async Task<NetworkQuality> CheckNetwork()
    {
        var lossRate = await CalculateHttpLossRate(httpHost);
        webServerUnstable = lossRate.Item1 > 0.1;
        return new(!webServerUnstable, 1 - lossRate.Item1, lossRate.Item2);
    }

    /// <summary>
    /// Sends count pings one after another, waiting 50 ms after each; with the defaults this takes
    /// at least 20 × 50 ms = 1 s, plus up to 1.5 s per unanswered ping.
    /// </summary>
    protected static async Task<Tuple<double, double>> CalculatePacketLossRate(String targetIp, int timeout = 1500, uint count = 20)
    {
        uint received = 0;
        uint highLatencyCount = 0;
        double averageLatency = 0;
        double highLatencyRate = 0;
        using (var pingSender = new Ping())
        {
            for (uint i = 0; i < count; i++)
            {
                try
                {
                    PingReply reply = await pingSender.SendPingAsync(targetIp, timeout);
                    // A reply that is neither Success nor TimedOut counts only as not received,
                    // and a thrown exception counts the same way.
                    if (reply.Status == IPStatus.Success) received++;
                    if (reply.Status == IPStatus.TimedOut) highLatencyCount++;
                }
                catch {}
                finally
                {
                    await Task.Delay(50);
                }
            }
            // The first item is the share of pings not answered with Success, despite the variable
            // name. Example: 20 pings with 15 successes and 3 timeouts give (0.25, 0.15).
            averageLatency = (double)(count - received) / count;
            highLatencyRate = (double)highLatencyCount / count;
        }
        return Tuple.Create(averageLatency, highLatencyRate);
    }

    /// <summary>
    /// timeout is in seconds for each request; the requests run one after another on a new
    /// HttpClient, so all ten failing by timeout can take up to 50 s.
    /// </summary>
    protected static async Task<Tuple<double, uint>> CalculateHttpLossRate(String targetUrl, int timeout = 5, uint count = 10)
    {
        uint queryOkCount = 0;
        double totalLatency = 0;
        using (var htClient = new System.Net.Http.HttpClient() { Timeout = TimeSpan.FromSeconds(timeout) })
        {
            for (uint i = 0; i < count; i++)
            {
                try
                {
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();
                    using var response = await htClient.GetAsync(targetUrl);
                    stopwatch.Stop();
                    // Only 200 counts as success; any other status adds neither to the latency
                    // total nor to the success count, though it still took time.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        totalLatency += stopwatch.Elapsed.TotalMilliseconds;
                        queryOkCount++;
                    }
                }
                catch (Exception ex)
                {
                    string strLog = $"Calculate http loss rate with error: {ex.Message} {ex.StackTrace}";
                    // Failures are only logged here; the loop goes on and the failed attempt
                    // counts as lost.
                    LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, strLog);
                }
            }
        }
        // Example: 10 requests with 7 answered 200 in a total of 700 ms give a loss rate of 0.3
        // and an average latency of 100 ms.
        double lossRate = (double)(count - queryOkCount) / count;
        // With no successful request the total stays 0, so the reported latency is 0 instead of
        // dividing by zero.
        if (queryOkCount > 0) totalLatency /= queryOkCount;
        return Tuple.Create(lossRate, (uint)totalLatency);
    }
}
