/*
 * Wraps the launcher's HTTP API for login, registration, online status, token balance and news,
 * trying each call against the first two configured hosts in turn. Login and registration send a
 * JSON body to both hosts, then a form-encoded body to both, and stop at the first reply that
 * reports success with a non-blank token; otherwise the last reply is returned with its error
 * message filled in. The online and news reads throw the last caught error when both hosts fail,
 * while the balance lookup never throws and returns a zero, unsuccessful result instead. One
 * HttpClient with automatic redirects turned off serves every call, so login follows one redirect
 * itself.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CalreRia.Models;

namespace CalreRia.Services
{
    public class ApiService
    {
        /// <summary>
        /// Shared by every request in this class; built once in the constructor.
        /// </summary>
        private readonly HttpClient _http;
        private readonly JsonSerializerOptions _json;
        /// <summary>
        /// Each endpoint builds its address from entries 0 and 1 only, so the array must hold at
        /// least two hosts or indexing throws.
        /// </summary>
        private readonly string[] _hosts;

        public ApiService(LauncherConfig config)
        {
            _hosts = config.apiHosts;
            // Redirects are not followed automatically: SendLoginPostAsync re-posts once to a
            // Location it receives, registration reports a 3xx as an HTTP failure, balance skips
            // to the next URL, and online/news throw from EnsureSuccessStatusCode.
            _http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false
            });

            // Case-insensitive matching lets server keys such as "Success" or "TOKEN" bind to the
            // lower-case model properties.
            _json = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
        }

        /// <summary>
        /// Four attempts in a fixed order: JSON to host 0, JSON to host 1, form to host 0, form to
        /// host 1. A reply counts only if success is true and token is non-blank, so a success
        /// without a token keeps the loop going. A network exception from any attempt is not caught
        /// here and ends the whole login.
        /// </summary>
        public async Task<LoginResponse> LoginAsync(string username, string password)
        {
            string jsonBody = JsonSerializer.Serialize(new
            {
                username = username,
                password = password
            });

            string[] urls = new string[]
            {
                _hosts[0] + "/api/login",
                _hosts[1] + "/api/login"
            };

            // Holds the reply from the latest attempt, so a total failure returns what the last
            // host said rather than the first.
            LoginResponse last = null;

            foreach (string url in urls)
            {
                last = await SendLoginPostAsync(url, jsonBody, "application/json");
                if (last != null && last.success && !string.IsNullOrWhiteSpace(last.token))
                    return last;
            }

            // Second round sends the same fields form-encoded; EscapeDataString turns "a&b=c" into
            // "a%26b%3Dc" so the value stays one field.
            string formBody = "username=" + Uri.EscapeDataString(username) +
                              "&password=" + Uri.EscapeDataString(password);

            foreach (string url in urls)
            {
                last = await SendLoginPostAsync(url, formBody, "application/x-www-form-urlencoded");
                if (last != null && last.success && !string.IsNullOrWhiteSpace(last.token))
                    return last;
            }

            // SendLoginPostAsync never returns null, so after the loops this returns the fourth
            // (form, host 1) reply; the literal message is reached only if last stayed null.
            return last ?? new LoginResponse { success = false, message = "Login failed." };
        }

        /// <summary>
        /// Posts once, follows at most one redirect by re-posting the same body and content type,
        /// and always returns a non-null LoginResponse whose raw_response holds the body text.
        /// </summary>
        private async Task<LoginResponse> SendLoginPostAsync(string url, string body, string contentType)
        {
            HttpResponseMessage res = await PostStringAsync(url, body, contentType);

            if ((int)res.StatusCode >= 300 && (int)res.StatusCode < 400 && res.Headers.Location != null)
            {
                // A relative Location such as "/v2/login" is resolved against the scheme and host
                // of the URL that was posted to.
                string redirectedUrl = res.Headers.Location.IsAbsoluteUri
                    ? res.Headers.Location.ToString()
                    : new Uri(new Uri(url), res.Headers.Location).ToString();

                // Only one hop is followed; a second 3xx is not a success status and is reported
                // below as an HTTP error.
                res = await PostStringAsync(redirectedUrl, body, contentType);
            }

            string raw = await res.Content.ReadAsStringAsync();

            LoginResponse data = null;
            // Non-JSON bodies such as an HTML page or empty text make Deserialize throw; an empty
            // model is used so the status check below can still fill in a message.
            try
            {
                data = JsonSerializer.Deserialize<LoginResponse>(raw, _json);
            }
            catch
            {
                data = new LoginResponse();
            }

            // The JSON literal null deserializes to null rather than throwing.
            if (data == null)
                data = new LoginResponse();

            // Set on every result, failures included, so the server's exact text travels with the
            // response.
            data.raw_response = raw;

            // A non-2xx status overrides any success flag in the body. The message prefers the
            // body's own message, then its error field, then text such as "HTTP 401 Unauthorized".
            if (!res.IsSuccessStatusCode)
            {
                data.success = false;
                if (string.IsNullOrWhiteSpace(data.message))
                    data.message = !string.IsNullOrWhiteSpace(data.error)
                        ? data.error
                        : "HTTP " + (int)res.StatusCode + " " + res.ReasonPhrase;
            }

            return data;
        }

        /// <summary>
        /// An HttpRequestMessage can be sent only once, so every attempt, including the redirect
        /// re-post, builds a new one.
        /// </summary>
        private async Task<HttpResponseMessage> PostStringAsync(string url, string body, string contentType)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Accept.ParseAdd("application/json");
            req.Headers.UserAgent.ParseAdd("CalreRia/1.0");
            req.Content = new StringContent(body, Encoding.UTF8, contentType);

            return await _http.SendAsync(req);
        }

        /// <summary>
        /// Same four-attempt order as LoginAsync (JSON then form, host 0 then host 1) and the same
        /// success-with-token test, sending email instead of username.
        /// </summary>
        public async Task<RegisterResponse> RegisterAsync(string email, string password)
        {
            string jsonBody = JsonSerializer.Serialize(new
            {
                email = email,
                password = password
            });

            string[] urls = new string[]
            {
                _hosts[0] + "/api/register",
                _hosts[1] + "/api/register"
            };

            RegisterResponse last = null;

            foreach (string url in urls)
            {
                last = await SendRegisterPostAsync(url, jsonBody, "application/json");
                if (last != null && last.success && !string.IsNullOrWhiteSpace(last.token))
                    return last;
            }

            string formBody = "email=" + Uri.EscapeDataString(email) +
                              "&password=" + Uri.EscapeDataString(password);

            foreach (string url in urls)
            {
                last = await SendRegisterPostAsync(url, formBody, "application/x-www-form-urlencoded");
                if (last != null && last.success && !string.IsNullOrWhiteSpace(last.token))
                    return last;
            }

            return last ?? new RegisterResponse { success = false, message = "Registration failed." };
        }

        /// <summary>
        /// Mirrors SendLoginPostAsync except that no redirect is followed: a 3xx reply becomes a
        /// failure such as "HTTP 302 Found" unless the body carries a message or error.
        /// </summary>
        private async Task<RegisterResponse> SendRegisterPostAsync(string url, string body, string contentType)
        {
            HttpResponseMessage res = await PostStringAsync(url, body, contentType);
            string raw = await res.Content.ReadAsStringAsync();

            RegisterResponse data = null;
            try
            {
                data = JsonSerializer.Deserialize<RegisterResponse>(raw, _json);
            }
            catch
            {
                data = new RegisterResponse();
            }

            if (data == null)
                data = new RegisterResponse();

            data.raw_response = raw;

            if (!res.IsSuccessStatusCode)
            {
                data.success = false;
                if (string.IsNullOrWhiteSpace(data.message))
                    data.message = !string.IsNullOrWhiteSpace(data.error)
                        ? data.error
                        : "HTTP " + (int)res.StatusCode + " " + res.ReasonPhrase;
            }

            return data;
        }

        /// <summary>
        /// Returns the first host whose reply is 2xx and parses to a non-null object; a parse
        /// error, non-2xx status or network failure moves on to the next host. If neither succeeds,
        /// the last exception caught is thrown, or a generic one when both replies parsed to null.
        /// </summary>
        public async Task<OnlineResponse> GetOnlineAsync()
        {
            string[] urls = new string[]
            {
                _hosts[0] + "/api/online?limit=1",
                _hosts[1] + "/api/online?limit=1"
            };

            Exception lastError = null;

            foreach (string url in urls)
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Accept.ParseAdd("application/json");
                    req.Headers.UserAgent.ParseAdd("CalreRia/1.0");

                    HttpResponseMessage res = await _http.SendAsync(req);
                    string raw = await res.Content.ReadAsStringAsync();

                    res.EnsureSuccessStatusCode();

                    OnlineResponse data = JsonSerializer.Deserialize<OnlineResponse>(raw, _json);
                    if (data != null) return data;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            throw lastError ?? new Exception("Online API failed.");
        }

        public async Task<BalanceResponse> GetBalanceAsync(string token)
        {
            // A blank token returns a zero balance with no network call.
            if (string.IsNullOrWhiteSpace(token))
            {
                return new BalanceResponse
                {
                    success = false,
                    battle_pay = 0
                };
            }

            // Three attempts: Bearer header to host 0, Bearer header to host 1, then the token in
            // the query string to host 0 only.
            string[] urls = new string[]
            {
                _hosts[0] + "/api/balance",
                _hosts[1] + "/api/balance",
                _hosts[0] + "/api/balance?token=" + Uri.EscapeDataString(token)
            };

            foreach (string url in urls)
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Accept.ParseAdd("application/json");
                    req.Headers.UserAgent.ParseAdd("CalreRia/1.0");

                    // Only the query-string attempt skips the header, recognised by the "?token="
                    // substring in its URL.
                    if (!url.Contains("?token="))
                        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                    HttpResponseMessage res = await _http.SendAsync(req);
                    string raw = await res.Content.ReadAsStringAsync();

                    // Nothing here reaches the caller as an exception: a non-2xx status skips
                    // ahead, exceptions are swallowed, and a parsed reply with success false also
                    // moves on.
                    if (!res.IsSuccessStatusCode)
                        continue;

                    BalanceResponse data = JsonSerializer.Deserialize<BalanceResponse>(raw, _json);
                    if (data != null && data.success)
                        return data;
                }
                catch
                {
                }
            }

            // Every attempt failed; callers get the same shape as the blank-token case, so the
            // balance reads as zero rather than as an error.
            return new BalanceResponse
            {
                success = false,
                battle_pay = 0
            };
        }

        /// <summary>
        /// Same host fallback and error handling as GetOnlineAsync, applied to the news endpoint.
        /// </summary>
        public async Task<NewsResponse> GetNewsAsync()
        {
            string[] urls = new string[]
            {
                _hosts[0] + "/api/news",
                _hosts[1] + "/api/news"
            };

            Exception lastError = null;

            foreach (string url in urls)
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Accept.ParseAdd("application/json");
                    req.Headers.UserAgent.ParseAdd("CalreRia/1.0");

                    HttpResponseMessage res = await _http.SendAsync(req);
                    string raw = await res.Content.ReadAsStringAsync();

                    res.EnsureSuccessStatusCode();

                    NewsResponse data = JsonSerializer.Deserialize<NewsResponse>(raw, _json);
                    if (data != null) return data;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            throw lastError ?? new Exception("News API failed.");
        }
    }
}
