/*
 * Sends authenticated requests to the user-applications web service and turns the JSON replies
 * into typed response objects. Each public call builds a dictionary of named values and passes it
 * to CallApi. CallApi can refresh the sign-in status first, then sends the values as request
 * headers along with the access token and hardware ID. It checks both the HTTP status and the
 * status carried inside the reply. Replies also update two change-notifying flags, LastCallFailed
 * and IsApiTimeValid, and any user message in a reply is raised through OnUserMessageReceived. The
 * class owns its HttpClient and disposes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Alnolix.Authorization.AuthLib.Authentication;
using Alnolix.Authorization.AuthLib.Debugging;
using Alnolix.Authorization.AuthLib.Exceptions;
using Alnolix.Authorization.AuthLib.Utils;
using Alnolix.Authorization.Logger;
using Alnolix.Authorization.UserApplicationsApiModel;
using Newtonsoft.Json;

namespace Alnolix.Authorization.AuthLib
{
    public class AuthApiClient : IConnectionClient, INotifyPropertyChanged, IDisposable
    {
        private HttpClient _httpClient;

        /// <summary>
        /// Default base address. It ends in a slash so that relative endpoints such as "files" are
        /// appended to it instead of replacing its last segment.
        /// </summary>
        private string _apiBaseAddress = "https://auth-api.example/UserApplications/";

        /// <summary>
        /// A passed-in HttpClient is taken over: it gets this base address and a ClientVersion
        /// default header, and Dispose disposes it. It must not have sent a request yet, because
        /// HttpClient throws when BaseAddress is changed after its first request. stagingApiAddress
        /// is only used when useStagingServices is true, and it should end with a slash for the
        /// same reason as the default address.
        /// </summary>
        public AuthApiClient(string clientVersion, bool useStagingServices = false, string stagingApiAddress = null, HttpClient httpClient = null)
        {
            if (useStagingServices)
            {
                Log.Instance.Write("api client init: staging");
                Log.Instance.Write("api client init: address: " + (stagingApiAddress ?? "default"));

                _apiBaseAddress = stagingApiAddress ?? "https://auth-api-staging.example/UserApplications/";
            }

            _httpClient = httpClient ?? new HttpClient();
            _httpClient.BaseAddress = new Uri(_apiBaseAddress);
            _httpClient.DefaultRequestHeaders.Add("ClientVersion", clientVersion);
        }

        public string ConnectionName => "Api";

        private bool _lastCallFailed;
        /// <summary>
        /// True when the most recent CallApi attempt did not end with an accepted reply. It is set
        /// in CallApi's finally block, and PropertyChanged is raised only when the value actually
        /// flips.
        /// </summary>
        public bool LastCallFailed {
            get => _lastCallFailed;
            private set {
                if (_lastCallFailed != value)
                {
                    _lastCallFailed = value;
                    Notify(nameof(LastCallFailed));
                }
            }
        }

        private bool _isApiTimeValid = true;
        /// <summary>
        /// Starts true and changes only when an accepted reply's server time is checked in CallApi.
        /// </summary>
        public bool IsApiTimeValid
        {
            get => _isApiTimeValid;
            private set
            {
                if (_isApiTimeValid != value)
                {
                    _isApiTimeValid = value;
                    Notify(nameof(IsApiTimeValid));
                }
            }
        }

        /// <summary>
        /// Sets a default bearer token, but CallApi also sets Authorization on every request from
        /// UserAuthentication.AccessToken.
        /// </summary>
        public void SetAuthToken(string token)
        {
            _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Raised inside CallApi before the error-status check, whenever an HTTP 200 reply carries
        /// a non-blank user message, so it also fires for replies that are then turned into
        /// exceptions.
        /// </summary>
        public event EventHandler<string>? OnUserMessageReceived;

        public async Task<GetApplicationsResponse> GetUserApplications(Dictionary<Guid, RequestedAppVersion>? versions = null, bool checkSignInStatus = true, CancellationToken cancelToken = default)
        {
            var parameters = new Dictionary<string, string>();
            // The versions header is sent only when at least one entry exists. Entries are written
            // as key,value pairs joined by semicolons, so two apps give "id1,v1;id2,v2", with each
            // value formatted by its own ToString.
            if (versions?.Any() == true)
                parameters.Add("versions", string.Join(";", versions.Select(kv => $"{kv.Key},{kv.Value}")));

            return await CallApi<GetApplicationsResponse>(HttpMethod.Get, "", parameters, checkSignInStatus: checkSignInStatus, cancelToken: cancelToken);
        }

        public async Task<GetFilesResponse> GetFileBuckets(Dictionary<Guid, Version> buckets, bool checkSignInStatus = true, CancellationToken cancelToken = default)
        {
            // Unlike versions in GetUserApplications, the buckets header is always sent, and an
            // empty dictionary yields an empty value.
            var parameters = new Dictionary<string, string>
            {
                ["buckets"] = string.Join(";", buckets.Select(b => $"{b.Key},{b.Value}"))
            };
            return await CallApi<GetFilesResponse>(HttpMethod.Get, "files", parameters, checkSignInStatus: checkSignInStatus, cancelToken: cancelToken);
        }

        public async Task<GetVersionsResponse> GetBucketVersions(Guid bucketId, bool checkSignInStatus = true, CancellationToken cancelToken = default)
        {
            var parameters = new Dictionary<string, string> {
                ["bucketId"] = bucketId.ToString()
            };

            return await CallApi<GetVersionsResponse>(HttpMethod.Get, "versions", parameters, checkSignInStatus: checkSignInStatus, cancelToken: cancelToken);
        }

        public async Task<UpdateHardwareIdResponse> UpdateHardwareId(Guid appId, bool checkSignInStatus = true, CancellationToken cancelToken = default)
        {
            var parameters = new Dictionary<string, string> {
                ["applicationId"] = appId.ToString()
            };

            return await CallApi<UpdateHardwareIdResponse>(HttpMethod.Post, "updateHardwareId", parameters, checkSignInStatus: checkSignInStatus, cancelToken: cancelToken);
        }

        public async Task<CanUseResponse> CanUseApplication(Guid appId, IEnumerable<Guid>? addonIds = null, Guid? sessionId = null, bool checkSignInStatus = true, CancellationToken cancelToken = default)
        {
            var parameters = new Dictionary<string, string> {
                ["applicationId"] = appId.ToString()
            };

            // Addon IDs are joined with commas, so two addons give "g1,g2". The header is left out
            // when there are none.
            if (addonIds?.Any() == true)
                parameters.Add("addonIds", string.Join(",", addonIds));

            if (sessionId != null)
                parameters.Add("sessionId", sessionId.Value.ToString());

            return await CallApi<CanUseResponse>(HttpMethod.Get, "canUse", parameters, checkSignInStatus: checkSignInStatus, cancelToken: cancelToken);
        }

        public async Task<SessionResponse> UpdateSession(Guid appId, Guid? sessionId, bool checkSignInStatus = true, CancellationToken cancelToken = default)
        {
            // A null sessionId becomes an empty string, because Nullable<Guid>.ToString returns ""
            // when there is no value.
            var parameters = new Dictionary<string, string> {
                ["applicationId"] = appId.ToString(),
                ["sessionId"] = sessionId.ToString()
            };

            return await CallApi<SessionResponse>(HttpMethod.Post, "session", parameters, checkSignInStatus: checkSignInStatus, cancelToken: cancelToken);
        }

        public async Task<ResponseBase> CloseSession(Guid appId, Guid sessionId, bool checkSignInStatus = true, CancellationToken cancelToken = default)
        {
            var parameters = new Dictionary<string, string> {
                ["applicationId"] = appId.ToString(),
                ["sessionId"] = sessionId.ToString()
            };

            return await CallApi<ResponseBase>(HttpMethod.Post, "closeSession", parameters, checkSignInStatus: checkSignInStatus, cancelToken: cancelToken);
        }

        public async Task<SignUrlResponse> SignGoogleRequest(string url, bool checkSignInStatus = true, CancellationToken cancelToken = default)
        {
            // The URL goes in a JSON body shaped like SignUrlResponse; this is the only call here
            // that uses a body instead of header values.
            var content = JsonContent.Create(new SignUrlResponse { Url = url });
            return await CallApi<SignUrlResponse>(HttpMethod.Post, "signGoogleRequest", content: content, checkSignInStatus: checkSignInStatus, cancelToken: cancelToken);
        }

        /// <summary>
        /// Shared request path for every public call. T must derive from ResponseBase because the
        /// method reads UserMessage, Status, ErrorMessage and UtcTime from every reply.
        /// </summary>
        private async Task<T> CallApi<T>(HttpMethod method, string endpoint, Dictionary<string, string>? parameters = null, HttpContent? content = null, 
            bool checkSignInStatus = true, CancellationToken cancelToken = default)
            where T : ResponseBase
        {
            Log.Instance.Write("api call: UserApplications/" + endpoint, LogLevels.Debug);
            // When sign-in checking is on, the status is refreshed first. A NotSignedInException
            // is thrown before the try block, so such calls are not logged as failures and do not
            // change LastCallFailed.
            if (checkSignInStatus)
            {
                await UserAuthentication.UpdateSignInStatus(cancelToken);
                if (UserAuthentication.Status == AuthenticationStatuses.NotSignedIn)
                {
                    Log.Instance.Write("not signed in, skipping api call: UserApplications/" + endpoint);
                    throw new NotSignedInException();
                }
            }

            // Stays false on every path except a parsed 200 reply without error status. The
            // finally block therefore marks every other outcome as failed, including cancellation.
            var okResponseReceived = false;
            try
            {
                using var httpRequest = new HttpRequestMessage(method, endpoint);
                httpRequest.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", UserAuthentication.AccessToken);

                httpRequest.Headers.Add("hardwareId", HardwareId.Current);

                // Parameters, like the hardware ID, travel as request headers, not in a query
                // string or body. A name that is not allowed as a request header makes Headers.Add
                // throw.
                if (parameters != null)
                    foreach (var parameter in parameters)
                        httpRequest.Headers.Add(parameter.Key, parameter.Value);

                if (content != null)
                    httpRequest.Content = content;

                try
                {
                    // Checked before sending so that a debug setting can stop the call. Anything
                    // it throws is logged by the outer catch and leaves LastCallFailed true.
                    FileSynchronizedSettings<AuthLibDebugSettings>.Current.ThrowIfForceOffline(nameof(AuthLibDebugSettings.ForceApiOffline));

                    using var httpResponse = await _httpClient.SendAsync(httpRequest, cancelToken);
                    // Only 200 counts as success. Any other status, including other 2xx codes,
                    // becomes a FailedApiCallException carrying the status code.
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        // Parsed with the shared serializer settings. The null-forgiving operator
                        // assumes the body is a JSON object, not empty or null.
                        var reply = JsonConvert.DeserializeObject<T>(await httpResponse.Content.ReadAsStringAsync(), Serialization.DefaultSettings)!;
                        if (!string.IsNullOrWhiteSpace(reply.UserMessage))
                            OnUserMessageReceived?.Invoke(this, reply.UserMessage);

                        // A reply can be HTTP 200 yet carry an error status. It is turned into an
                        // exception, and IsApiTimeValid is not updated for it.
                        if (reply.Status == ResponseStatusCodes.Error)
                            throw new FailedApiCallException(reply.ErrorMessage!);

                        // Each accepted reply's UTC time goes through TimeChecker, which keeps
                        // IsApiTimeValid current.
                        IsApiTimeValid = TimeChecker.Instance.CheckApiTime(reply.UtcTime);

                        okResponseReceived = true;
                        return reply;
                    }

                    throw new FailedApiCallException(httpResponse.StatusCode);
                }
                catch (HttpRequestException ex)
                {
                    // Transport errors are wrapped in FailedApiCallException; other exceptions,
                    // such as cancellation, pass through unchanged.
                    throw new FailedApiCallException(ex);
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try is logged with its endpoint and rethrown unchanged.
                Log.Instance.WriteException(ex, "api call: UserApplications/" + endpoint, LogLevels.Info);
                throw;
            }
            finally
            {
                LastCallFailed = !okResponseReceived;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string pName)
        {
            PropertyChanged?.Invoke(this,
                    new PropertyChangedEventArgs(pName));
        }

        /// <summary>
        /// Also disposes an HttpClient that was passed to the constructor.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
