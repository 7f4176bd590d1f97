/*
 * Signs a Twitch streamer in through the browser, keeps the resulting Twitch and Supabase tokens,
 * and keeps them usable across game starts. StartOAuthFlow opens a local HttpListener and the
 * browser; the listener thread takes the redirect's code, ExchangeCodeForTokens posts it to the
 * backend Edge Function, and on success the channel is registered, the tokens are saved to
 * Main.Settings and the post-auth tasks run. On a later start RestoreFromSettings loads the saved
 * tokens and validates or refreshes them on a background thread. TwitchGet is the request helper.
 * It shares the static token properties and the two local time-gate fields with every other method
 * here.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Verse;

namespace WorldOfRim.Infrastructure
{
    /// <summary>
    /// Thin OAuth wrapper. Token exchanges and refreshes go through a backend Edge Function.
    /// DLL handles: OAuth browser flow, token storage, token refresh.
    /// </summary>
    public static class TwitchAuth
    {
        /// <summary>
        /// Sent both in the authorize URL and as the Client-Id header on every Twitch API call made
        /// here.
        /// </summary>
        private const string ClientId = "YOUR_TWITCH_CLIENT_ID";
        /// <summary>
        /// The listener prefix is built from this value, and the exchange request sends the same
        /// value, because OAuth requires the redirect_uri in the code exchange to match the one
        /// used in the authorize request.
        /// </summary>
        private const string RedirectUri = "http://localhost:17563";
        /// <summary>
        /// Joined with '+' and inserted into the query unescaped, so the '+' signs reach Twitch as
        /// the spaces that separate scopes.
        /// </summary>
        private const string Scopes = "moderator:read:followers+channel:read:subscriptions+channel:read:vips+moderation:read";

        /// <summary>
        /// Takes JSON bodies whose "action" is "exchange" or "refresh" and answers with Twitch and
        /// Supabase tokens; EbsUrl below takes the channel registration instead.
        /// </summary>
        private const string EdgeFunctionUrl = "https://backend.example/functions/v1/twitch-auth";
        private const string EbsUrl = "https://backend.example/functions/v1/twitch-ebs";

        /// <summary>
        /// Replaced by each StartListener and set to null by StopListener; the listener thread's
        /// loop ends once it is null or no longer listening.
        /// </summary>
        private static HttpListener listener;
        private static Thread listenerThread;

        // ---------------------------------------------------------------
        // Properties (set from load thread after successful auth)
        // ---------------------------------------------------------------

        public static string AccessToken { get; private set; }
        /// <summary>
        /// Needed to renew AccessToken; DoRefreshToken replaces it only when the backend returns a
        /// new one.
        /// </summary>
        public static string RefreshToken { get; private set; }
        public static string StreamerId { get; private set; }
        public static string StreamerName { get; private set; }
        /// <summary>
        /// Whenever this is set it is also copied into SupabaseClient.SupabaseToken; the Supabase
        /// refresh token is kept only on SupabaseClient.
        /// </summary>
        public static string SupabaseToken { get; private set; }

        /// <summary>
        /// Only checks that an access token is present, not that Twitch still accepts it; TwitchGet
        /// does that check separately.
        /// </summary>
        public static bool IsAuthenticated => !string.IsNullOrEmpty(AccessToken);

        // ---------------------------------------------------------------
        // Restore tokens from mod settings (call from load thread after LongEventHandler)
        // ---------------------------------------------------------------
        public static void RestoreFromSettings()
        {
            // Settings not loaded yet means there is nothing to restore, so the session stays
            // signed out.
            if (Main.Settings == null)
            {
                return;
            }

            var accessToken = Main.Settings.twitchAccessToken;
            var refreshToken = Main.Settings.twitchRefreshToken;
            var streamerId = Main.Settings.twitchStreamerId;
            var streamerName = Main.Settings.twitchStreamerName;
            var supabaseToken = Main.Settings.supabaseToken;
            var supabaseRefreshToken = Main.Settings.supabaseRefreshToken;

            // Both tokens are required, because without a refresh token an expired access token
            // could not be renewed.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
            {
                return;
            }

            // Set before validation because ValidateToken, DoRefreshToken and RegisterChannel read
            // these properties rather than taking arguments.
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            StreamerId = streamerId;
            StreamerName = streamerName;
            SupabaseToken = supabaseToken;
            SupabaseClient.SupabaseToken = supabaseToken;
            SupabaseClient.SupabaseRefreshToken = supabaseRefreshToken;

            // The validate and refresh requests block, so they run off the calling thread; log
            // lines are posted through LongEventHandler.ExecuteWhenFinished so they run after the
            // current long event.
            var validateThread = new Thread(() =>
            {
                try
                {
                    // Right after a restore _tokenValidUntil is still DateTime.MinValue, so this
                    // call always skips its shortcut and asks Twitch.
                    if (ValidateToken())
                    {
                        RegisterChannel();
                        RunPostAuthTasks();
                        LongEventHandler.ExecuteWhenFinished(() =>
                            Log.Message("[WorldOfRim] Twitch: restored session as " + StreamerName + " (ID: " + StreamerId + ")"));
                    }
                    else
                    {
                        // Saved Twitch token expired — try refresh
                        LongEventHandler.ExecuteWhenFinished(() =>
                            Log.Message("[WorldOfRim] Twitch: saved token expired, refreshing..."));

                        // A successful refresh also saves the new tokens to settings, so the next
                        // start restores the renewed pair.
                        if (DoRefreshToken())
                        {
                            RegisterChannel();
                            RunPostAuthTasks();
                            LongEventHandler.ExecuteWhenFinished(() =>
                                Log.Message("[WorldOfRim] Twitch: token refreshed for " + StreamerName));
                        }
                        else
                        {
                            // StreamerId and StreamerName are left in memory; only the tokens are
                            // dropped, which makes IsAuthenticated false.
                            AccessToken = null;
                            RefreshToken = null;
                            SupabaseToken = null;
                            SupabaseClient.SupabaseToken = null;
                            SupabaseClient.SupabaseRefreshToken = null;
                            // The saved tokens are wiped only when the backend refused the
                            // refresh; when it could not be reached they stay for the next start.
                            if (!_edgeUnreachable) ClearSavedTokens();
                            LongEventHandler.ExecuteWhenFinished(() =>
                                Log.Warning("[WorldOfRim] Twitch: refresh failed. Please reconnect in mod settings."));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception on this thread clears the saved tokens unconditionally, unlike
                    // the refresh-failure branch above, which keeps them when the backend was
                    // unreachable.
                    AccessToken = null;
                    RefreshToken = null;
                    SupabaseToken = null;
                    SupabaseClient.SupabaseToken = null;
                    ClearSavedTokens();
                    // The message is copied first so the posted lambda captures only a string.
                    var err = ex.Message;
                    LongEventHandler.ExecuteWhenFinished(() =>
                        Log.Warning("[WorldOfRim] Twitch: restore failed: " + err));
                }
            });
            validateThread.Start();
        }

        // ---------------------------------------------------------------
        // OAuth flow
        // ---------------------------------------------------------------

        public static void StartOAuthFlow()
        {
            // Requests the authorization-code grant; the code arrives at RedirectUri and is
            // exchanged through the backend.
            var authUrl = "https://id.twitch.tv/oauth2/authorize" +
                "?client_id=" + ClientId +
                "&redirect_uri=" + Uri.EscapeDataString(RedirectUri) +
                "&response_type=code" +
                "&scope=" + Scopes;

            // The listener starts before the browser opens, so the redirect cannot arrive while
            // nothing is listening.
            StartListener();
            // UseShellExecute hands the URL to the operating system, which opens it in the default
            // browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(authUrl) { UseShellExecute = true });
            Log.Message("[WorldOfRim] Twitch OAuth: browser opened, waiting for callback...");
        }

        /// <summary>
        /// Clears the in-memory state, the Supabase copies, the time gate and the saved settings,
        /// so the next sign-in starts from scratch.
        /// </summary>
        public static void Disconnect()
        {
            AccessToken = null;
            RefreshToken = null;
            StreamerId = null;
            StreamerName = null;
            SupabaseToken = null;
            SupabaseClient.SupabaseToken = null;
            SupabaseClient.SupabaseRefreshToken = null;
            // Resetting the gate makes the next ValidateToken call go to Twitch instead of
            // trusting an old expiry.
            _tokenValidUntil = DateTime.MinValue;
            _lastValidationTime = DateTime.MinValue;
            ClearSavedTokens();
            Log.Message("[WorldOfRim] Twitch: disconnected.");
        }

        // ---------------------------------------------------------------
        // Twitch API helper
        // Validates or refreshes the token when needed and, after a 401,
        // refreshes once and retries the request.
        // ---------------------------------------------------------------

        public static string TwitchGet(string url)
        {
            // An unauthenticated call returns null, the same value as any failure below.
            if (!IsAuthenticated)
            {
                return null;
            }

            // Only validate if local clock says we might be about to expire.
            if (!IsTokenLocallyCurrent() || (DateTime.UtcNow - _lastValidationTime).TotalMinutes >= 55)
            {
                // Reached only when the local expiry has passed or 55 minutes have gone by since
                // the last validation, which is exactly when ValidateToken skips its shortcut and
                // makes the HTTP call. For example, after an exchange at minute 0 with a four-hour
                // gate, a call at minute 30 goes straight to the request and a call at minute 56
                // validates first.
                if (!ValidateToken())
                {
                    // ValidateToken also returns false on network errors, so an outage leads to a
                    // refresh attempt as well.
                    if (!DoRefreshToken())
                    {
                        return null;
                    }
                }
            }

            try
            {
                // Each request uses its own WebClient, disposed at the end of the block.
                using (var client = new WebClient())
                {
                    client.Headers["Authorization"] = "Bearer " + AccessToken;
                    client.Headers["Client-Id"] = ClientId;
                    // Returns the raw response body; callers parse it.
                    return client.DownloadString(url);
                }
            }
            catch (WebException webEx)
            {
                // Response is null when no HTTP answer came back, such as a connection failure,
                // and those cases fall to the generic warning below.
                var resp = webEx.Response as HttpWebResponse;
                if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Token is actually invalid despite local timer — go straight to refresh.
                    Log.Message("[WorldOfRim] Twitch API 401 — attempting token refresh...");
                    // At most one refresh and one retry; a failure of the retry is logged and null
                    // is returned.
                    if (DoRefreshToken())
                    {
                        try
                        {
                            using (var client = new WebClient())
                            {
                                client.Headers["Authorization"] = "Bearer " + AccessToken;
                                client.Headers["Client-Id"] = ClientId;
                                return client.DownloadString(url);
                            }
                        }
                        catch (Exception retryEx)
                        {
                            Log.Warning("[WorldOfRim] Twitch API retry failed: " + retryEx.Message);
                        }
                    }
                    return null;
                }
                Log.Warning("[WorldOfRim] Twitch API error: " + webEx.Message);
                return null;
            }
            catch (Exception ex)
            {
                Log.Warning("[WorldOfRim] Twitch API error: " + ex.Message);
                return null;
            }
        }

        // ---------------------------------------------------------------
        // OAuth callback listener
        // ---------------------------------------------------------------

        static void StartListener()
        {
            // Stops any earlier listener first, so a second StartOAuthFlow does not try to claim
            // the same prefix while the old listener holds it.
            StopListener();

            listener = new HttpListener();
            // HttpListener prefixes must end with '/'.
            listener.Prefixes.Add(RedirectUri + "/");
            listener.Start();

            // Serves one request at a time until a code or an error arrives.
            listenerThread = new Thread(() =>
            {
                try
                {
                    while (listener != null && listener.IsListening)
                    {
                        // GetContext blocks; when the listener is stopped while it waits, it
                        // throws HttpListenerException, which the outer catch ignores.
                        var context = listener.GetContext();
                        // Url.Query includes the leading '?', which ExtractParam strips.
                        var query = context.Request.Url.Query;

                        if (query.Contains("code="))
                        {
                            var code = ExtractParam(query, "code");
                            if (code != null)
                            {
                                // The exchange runs on this thread, so the browser waits for its
                                // page until the exchange and channel registration finish.
                                bool exchangeOk = ExchangeCodeForTokens(code);
                                if (exchangeOk)
                                {
                                    // Registration uses the StreamerId and StreamerName that the
                                    // exchange just set, and it happens before the tokens are
                                    // saved.
                                    RegisterChannel();
                                    SaveTokens();

                                    var successHtml = "<!DOCTYPE html><html><body style='font-family:sans-serif;text-align:center;padding:60px;background:#0e0e10;color:#fff'>" +
                                        "<h1 style='color:#9147ff'>&#10004; Connected!</h1>" +
                                        "<p>Authenticated as <b>" + (StreamerName ?? "Unknown") + "</b></p>" +
                                        "<p style='color:#aaa'>You can close this window.</p>" +
                                        "<script>setTimeout(function(){window.close()},3000);</script></body></html>";
                                    // The success page closes its own window after 3 seconds.
                                    SendResponse(context, successHtml);

                                    LongEventHandler.ExecuteWhenFinished(() =>
                                    {
                                        Log.Message("[WorldOfRim] Twitch OAuth: authenticated as " + StreamerName + "!");
                                    });

                                    // Runs after the browser has its answer, so slow exports do
                                    // not hold the page.
                                    RunPostAuthTasks();
                                }
                                else
                                {
                                    var failHtml = "<!DOCTYPE html><html><body style='font-family:sans-serif;text-align:center;padding:60px;background:#0e0e10;color:#fff'>" +
                                        "<h1 style='color:#ff4444'>&#10008; Authentication Failed</h1>" +
                                        "<p>Token exchange failed. Please try again.</p></body></html>";
                                    SendResponse(context, failHtml);

                                    LongEventHandler.ExecuteWhenFinished(() =>
                                    {
                                        Log.Error("[WorldOfRim] Twitch OAuth: token exchange failed.");
                                    });
                                }

                                // One code ends the listener whatever the exchange result; another
                                // attempt needs a new StartOAuthFlow.
                                StopListener();
                                return;
                            }
                        }

                        // Twitch redirects with an error parameter instead of a code when
                        // authorization is denied.
                        if (query.Contains("error="))
                        {
                            var error = ExtractParam(query, "error");
                            // Sent with status 200 so the browser shows the text.
                            SendResponse(context, "Authentication failed: " + error, 200);
                            LongEventHandler.ExecuteWhenFinished(() =>
                            {
                                Log.Error("[WorldOfRim] Twitch OAuth denied: " + error);
                            });
                            StopListener();
                            return;
                        }

                        // Any other request gets a waiting message and the loop keeps listening
                        // for the real callback.
                        SendResponse(context, "Waiting for Twitch authorization...", 200);
                    }
                }
                catch (HttpListenerException) { }
                catch (Exception ex)
                {
                    Log.Error("[WorldOfRim] Twitch OAuth listener error: " + ex.Message);
                }
            });
            // A background thread does not keep the process alive while it waits in GetContext.
            listenerThread.IsBackground = true;
            listenerThread.Start();
        }

        static void StopListener()
        {
            // Stop and Close are only called on a running listener, but the field is cleared
            // either way so the listener loop's condition fails.
            if (listener != null && listener.IsListening)
            {
                listener.Stop();
                listener.Close();
            }
            listener = null;
        }

        // ---------------------------------------------------------------
        // Token exchange via Edge Function (client_secret stays server-side)
        // ---------------------------------------------------------------

        static bool ExchangeCodeForTokens(string code)
        {
            try
            {
                // The JSON is built by hand; EscapeJson covers backslashes, quotes and line breaks
                // in the values.
                var requestBody = "{\"action\":\"exchange\",\"code\":\"" + EscapeJson(code) + "\",\"redirect_uri\":\"" + EscapeJson(RedirectUri) + "\"}";
                // Null stands for any failure to get an answer; PostToEdgeFunction has already
                // logged it.
                var responseJson = PostToEdgeFunction(requestBody);
                if (responseJson == null)
                {
                    return false;
                }

                var accessToken = JsonParser.ExtractString(responseJson, "access_token");
                var refreshToken = JsonParser.ExtractString(responseJson, "refresh_token");

                // A response without an access token counts as a refusal, and the whole body is
                // logged.
                if (string.IsNullOrEmpty(accessToken))
                {
                    Log.Error("[WorldOfRim] Token exchange error: " + responseJson);
                    return false;
                }

                AccessToken = accessToken;
                // The refresh token is stored as returned, even when it is empty.
                RefreshToken = refreshToken;

                // Treat token as valid for 4 hours from exchange
                _tokenValidUntil = DateTime.UtcNow.AddHours(4);
                // Marking the validation time now lets TwitchGet skip the validate call for the
                // next 55 minutes.
                _lastValidationTime = DateTime.UtcNow;

                // Twitch identity
                var twitchId = JsonParser.ExtractString(responseJson, "twitch_id");
                var twitchName = JsonParser.ExtractString(responseJson, "twitch_name");

                // Supabase tokens
                var supabaseToken = JsonParser.ExtractString(responseJson, "supabase_token");
                var supabaseRefreshToken = JsonParser.ExtractString(responseJson, "supabase_refresh_token");

                // Supabase tokens are replaced only when present, so an absent field keeps the
                // previous value.
                if (!string.IsNullOrEmpty(supabaseToken))
                {
                    SupabaseToken = supabaseToken;
                    SupabaseClient.SupabaseToken = supabaseToken;
                }

                if (!string.IsNullOrEmpty(supabaseRefreshToken))
                {
                    SupabaseClient.SupabaseRefreshToken = supabaseRefreshToken;
                }

                // The Twitch ID is also written to the settings' channelId.
                if (!string.IsNullOrEmpty(twitchId))
                {
                    StreamerId = twitchId;
                    if (Main.Settings != null)
                    {
                        Main.Settings.channelId = twitchId;
                    }
                }

                if (!string.IsNullOrEmpty(twitchName))
                {
                    StreamerName = twitchName;
                }

                // Success depends only on the access token; with no twitch_id, RegisterChannel
                // later skips because StreamerId is empty.
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("[WorldOfRim] Token exchange failed: " + ex.Message);
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Token refresh via Edge Function
        // ---------------------------------------------------------------

        static bool DoRefreshToken()
        {
            // Without a refresh token nothing can be renewed, so no request is made and
            // _edgeUnreachable keeps its previous value.
            if (string.IsNullOrEmpty(RefreshToken)) return false;

            try
            {
                var requestBody = "{\"action\":\"refresh\",\"refresh_token\":\"" + EscapeJson(RefreshToken) + "\"}";
                var responseJson = PostToEdgeFunction(requestBody);
                if (responseJson == null)
                {
                    return false;
                }

                var accessToken = JsonParser.ExtractString(responseJson, "access_token");
                var refreshToken = JsonParser.ExtractString(responseJson, "refresh_token");

                // Refusals are logged as warnings here, not errors, since a refresh also runs on
                // routine paths such as TwitchGet.
                if (string.IsNullOrEmpty(accessToken))
                {
                    Log.Warning("[WorldOfRim] Token refresh error: " + responseJson);
                    return false;
                }

                AccessToken = accessToken;

                // Update refresh token if Twitch rotated it
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    // Twitch may rotate the refresh token; an absent one keeps the current value.
                    RefreshToken = refreshToken;
                }

                // The same four-hour guess as after an exchange; a later successful validation
                // replaces it with Twitch's expires_in.
                _tokenValidUntil = DateTime.UtcNow.AddHours(4);
                _lastValidationTime = DateTime.UtcNow;

                // Update Supabase token from response if present
                var supabaseToken = JsonParser.ExtractString(responseJson, "supabase_token");
                var supabaseRefreshToken = JsonParser.ExtractString(responseJson, "supabase_refresh_token");
                if (!string.IsNullOrEmpty(supabaseToken))
                {
                    SupabaseToken = supabaseToken;
                    SupabaseClient.SupabaseToken = supabaseToken;
                }

                if (!string.IsNullOrEmpty(supabaseRefreshToken))
                {
                    SupabaseClient.SupabaseRefreshToken = supabaseRefreshToken;
                }

                // Saved on every successful refresh, so settings always hold the newest pair.
                SaveTokens();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("[WorldOfRim] Token refresh failed: " + ex.Message);
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Local time gate — skip HTTP validate when token is clearly valid
        // ---------------------------------------------------------------
        private static DateTime _tokenValidUntil = DateTime.MinValue;
        /// <summary>
        /// Both start at DateTime.MinValue, so the gate counts as expired and the elapsed time as
        /// huge until the first exchange, refresh or validation.
        /// </summary>
        private static DateTime _lastValidationTime = DateTime.MinValue;

        /// <summary>
        /// The expiry time itself already counts as expired.
        /// </summary>
        static bool IsTokenLocallyCurrent()
        {
            return _tokenValidUntil > DateTime.UtcNow;
        }

        /// <summary>
        /// Returns true without a request only when the local expiry is still ahead and the last
        /// validation is under 55 minutes old, so while a token looks current Twitch is asked at
        /// most about once every 55 minutes.
        /// </summary>
        static bool ValidateToken()
        {
            // Skip HTTP entirely if token was validated recently and local timer is fine
            if (IsTokenLocallyCurrent() && (DateTime.UtcNow - _lastValidationTime).TotalMinutes < 55)
            {
                return true;
            }

            try
            {
                using (var client = new WebClient())
                {
                    // The validate endpoint takes the "OAuth" scheme, unlike the "Bearer" scheme
                    // used for the API calls here.
                    client.Headers["Authorization"] = "OAuth " + AccessToken;
                    // A non-success status throws WebException, which the catch below turns into
                    // false.
                    var result = client.DownloadString("https://id.twitch.tv/oauth2/validate");

                    // A valid token's answer is recognised only by containing a "client_id" key.
                    if (result == null || !result.Contains("\"client_id\""))
                    {
                        return false;
                    }

                    // Record last successful validation
                    _lastValidationTime = DateTime.UtcNow;

                    // Update local expiry from token metadata if available
                    var expiresIn = JsonParser.ExtractNumber(result, "expires_in");
                    // Twitch's expires_in, in seconds, replaces the four-hour guess; for example
                    // 3600 puts the expiry one hour from now. When it is missing or not an int,
                    // the earlier expiry stays.
                    if (expiresIn != null && int.TryParse(expiresIn, out int secs))
                    {
                        _tokenValidUntil = DateTime.UtcNow.AddSeconds(secs);
                    }

                    return true;
                }
            }
            catch
            {
                // Network failures also return false, so callers cannot tell an outage from an
                // invalid token.
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Edge Function HTTP caller
        // ---------------------------------------------------------------

        /// <summary>
        /// Set by the last PostToEdgeFunction call when it got no answer, or a server error, from
        /// the backend, as opposed to an answer that refused the request.
        /// </summary>
        private static bool _edgeUnreachable;

        /// <summary>
        /// Returns the response body on a success status and null otherwise, setting
        /// _edgeUnreachable along the way.
        /// </summary>
        static string PostToEdgeFunction(string jsonBody)
        {
            // Set first so that every path that does not reach a successful answer counts as
            // unreachable, including exceptions that are not WebException.
            _edgeUnreachable = true;
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.Encoding = Encoding.UTF8;
                    // UploadString throws WebException on a non-success status.
                    string result = client.UploadString(EdgeFunctionUrl, "POST", jsonBody);
                    _edgeUnreachable = false;
                    return result;
                }
            }
            catch (WebException webEx)
            {
                var response = webEx.Response as HttpWebResponse;
                // A 400 or 401 answer leaves the flag false, a refusal; a 503 answer or no answer
                // at all sets it true.
                _edgeUnreachable = response == null || (int)response.StatusCode >= 500;
                if (response != null)
                {
                    // The error body is read only to put it in the log.
                    using (var stream = new StreamReader(response.GetResponseStream()))
                    {
                        var body = stream.ReadToEnd();
                        Log.Warning($"[WorldOfRim] Edge Function error {(int)response.StatusCode}: {body}");
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Warning("[WorldOfRim] Edge Function error: " + ex.Message);
                return null;
            }
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        static void FetchStreamerInfo()
        {
            // Reads the token owner's id and display name from the Helix users endpoint and copies
            // the ID into the settings' channelId.
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers["Authorization"] = "Bearer " + AccessToken;
                    client.Headers["Client-Id"] = ClientId;
                    var result = client.DownloadString("https://api.twitch.tv/helix/users");

                    var dataArr = JsonParser.ExtractArrayContent(result, "data");
                    if (dataArr != null)
                    {
                        StreamerId = JsonParser.ExtractString(dataArr, "id");
                        StreamerName = JsonParser.ExtractString(dataArr, "display_name");

                        // The ID is copied only when one was found, so a failed lookup leaves
                        // channelId unchanged.
                        if (Main.Settings != null && StreamerId != null)
                        {
                            Main.Settings.channelId = StreamerId;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("[WorldOfRim] Twitch: failed to fetch streamer info: " + ex.Message);
            }
        }

        static void RegisterChannel()
        {
            // Both the token and the streamer ID are needed; without them registration is skipped
            // silently.
            if (string.IsNullOrEmpty(AccessToken) || string.IsNullOrEmpty(StreamerId)) return;

            try
            {
                // A missing StreamerName is sent as an empty string.
                var body = "{\"feature\":\"pawn\",\"action\":\"register-channel\",\"channel_id\":\"" + EscapeJson(StreamerId) + "\",\"channel_name\":\"" + EscapeJson(StreamerName ?? "") + "\"}";

                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // The EBS request is authorised with the Twitch access token itself.
                    client.Headers["Authorization"] = "Bearer " + AccessToken;
                    client.Encoding = Encoding.UTF8;
                    // The response body is ignored; only an exception counts as failure.
                    client.UploadString(EbsUrl, "POST", body);
                }

                Log.Message("[WorldOfRim] Channel registered: " + StreamerName + " (" + StreamerId + ")");
            }
            catch (Exception ex)
            {
                // A failed registration is only logged; sign-in and restore carry on.
                Log.Warning("[WorldOfRim] Channel registration failed: " + ex.Message);
            }
        }

        static void SaveTokens()
        {
            if (Main.Settings == null) return;

            // Null values are saved as empty strings, which RestoreFromSettings treats as absent.
            Main.Settings.twitchAccessToken = AccessToken ?? "";
            Main.Settings.twitchRefreshToken = RefreshToken ?? "";
            Main.Settings.twitchStreamerId = StreamerId ?? "";
            Main.Settings.twitchStreamerName = StreamerName ?? "";
            Main.Settings.supabaseToken = SupabaseToken ?? "";
            // Read from SupabaseClient because this class keeps no property for the Supabase
            // refresh token.
            Main.Settings.supabaseRefreshToken = SupabaseClient.SupabaseRefreshToken ?? "";
            // Write persists the mod settings, so the saved tokens survive a restart.
            Main.Settings.Write();
        }

        /// <summary>
        /// Clears only the saved copies; callers clear the in-memory values themselves.
        /// </summary>
        static void ClearSavedTokens()
        {
            if (Main.Settings == null) return;
            Main.Settings.twitchAccessToken = "";
            Main.Settings.twitchRefreshToken = "";
            Main.Settings.twitchStreamerId = "";
            Main.Settings.twitchStreamerName = "";
            Main.Settings.supabaseToken = "";
            Main.Settings.supabaseRefreshToken = "";
            Main.Settings.Write();
        }

        static void SendResponse(HttpListenerContext context, string body, int statusCode = 200)
        {
            var buffer = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = statusCode;
            // Bodies containing "<!DOCTYPE html>" go out as HTML, all others as plain text.
            context.Response.ContentType = body.Contains("<!DOCTYPE html>") ? "text/html" : "text/plain";
            // The length is set before the body is written.
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            // Closing the output stream sends and ends the response.
            context.Response.OutputStream.Close();
        }

        /// <summary>
        /// Example: query "?code=ab%20c&amp;scope=x" with key "code" becomes
        /// "code=ab%20c&amp;scope=x", start 0, valueStart 5, end 11 at the '&amp;', giving "ab%20c"
        /// and then "ab c". Uri.UnescapeDataString does not turn '+' into a space.
        /// </summary>
        static string ExtractParam(string query, string key)
        {
            if (query.StartsWith("?")) query = query.Substring(1);
            var prefix = key + "=";
            var start = query.IndexOf(prefix);
            // A missing key returns null, which the listener treats as no code.
            if (start < 0) return null;

            var valueStart = start + prefix.Length;
            var end = query.IndexOf('&', valueStart);
            // With no following '&', the value runs to the end of the query.
            if (end < 0) end = query.Length;

            var encoded = query.Substring(valueStart, end - valueStart);
            return Uri.UnescapeDataString(encoded);
        }

        /// <summary>
        /// Called from the restore thread and the listener thread, so these tasks run off the main
        /// thread.
        /// </summary>
        static void RunPostAuthTasks()
        {
            try
            {
                // Export mod data once authenticated
                Extraction.DefExtractor.RunIfReady();
                // The extractors run in a fixed order before Main.OnAuthComplete; an exception in
                // any of them skips every later step, including OnAuthComplete.
                Extraction.TranslationExtractor.RunIfReady();
                Extraction.TextureExtractor.RunIfReady();
                Pawns.WorldPawnPool.RunIfReady();

                // Run auth-dependent setup
                Main.OnAuthComplete();
            }
            catch (Exception ex)
            {
                // A failure here is only logged; the session stays authenticated.
                Log.Warning("[WorldOfRim] Post-auth tasks error: " + ex.Message);
            }
        }

        static string EscapeJson(string value)
        {
            // Backslashes are escaped first so the backslashes added for quotes and line breaks
            // are not doubled.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
        }
    }
}
