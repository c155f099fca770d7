/*
 * Wraps one static HttpClient shared by every caller, built from the configured base URL and
 * timeout, and sends GET or POST requests whose JSON responses are deserialized into the requested
 * type. RequestAsync routes through ResponseAsync to GetAsync or PostAsync and attaches per-call
 * headers only for that call. It turns absorbed failures into a log entry, a user-facing message
 * and a default result instead of an exception. AuthorizeCompleted is the state shared with the
 * sign-in code, and the bearer header set by AddAuthorizeHeader lives on the same client. The
 * constructor is the only caller of InitializeHttpClient, so it must run before any static request
 * method, since those dereference the client without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Get.Front.CaldeLin.Enums;
using Get.Front.CaldeLin.Extensions;
using Get.Front.CaldeLin.Handlers;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace Get.Front.CaldeLin.Api
{
    internal class ApiClient : IDisposable
    {
        private const string _source = nameof(ApiClient);
        private static HttpClient? _httpClient;

        /// <summary>
        /// Set to false whenever the client is rebuilt or a request returns 401, forcing QuasanixApi to
        /// sign in again.
        /// </summary>
        internal static bool AuthorizeCompleted = false;

        /// <summary>
        /// Setup errors are shown to the user and logged rather than thrown, so a failed build
        /// leaves the previous client, or none, in place.
        /// </summary>
        internal ApiClient()
        {
            try
            {
                InitializeHttpClient("");
            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage("Ошибка инициализации ApiClinet. Проверьте корректность указанных настроек конфигурации.",
                    Constants.Consts.Sender);
                PluginContext.Log.Error(ex);
            }
        }

        private static void InitializeHttpClient(String url = "")
        {
            url = String.IsNullOrEmpty(url) ? Helpers.PluginSettingsHelper.BaseUrl : url;
            if (url.EndsWith("/")) url = url.Remove(url.LastIndexOf("/"));
            // An unparsable URL is reported but is not fatal: uri stays null and the client falls
            // back to ConfigHandler.BaseUrl.Value.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                PluginContext.Log.Error($"Failed to get uri from string {url}. Will use default value: {ConfigHandler.BaseUrl.Value}");
                PluginContext.Operations.AddErrorMessage($"Не удалось получить uri из строки {url}. Будет использовано значение по умолчанию: {ConfigHandler.BaseUrl.Value}",
                    Constants.Consts.Sender);
            }
            _httpClient = new()
            {
                BaseAddress = uri ?? new Uri(ConfigHandler.BaseUrl.Value),
                Timeout = TimeSpan.FromSeconds(Helpers.PluginSettingsHelper.RequestTimeoutPerSec)
            };
            // A new client carries no Authorization header, so the flag must be reset to make the
            // next service call sign in again.
            AuthorizeCompleted = false;
        }

        internal static async Task<T> RequestAsync<T>(string uri, RequestType requestType, HttpContent? body = null, Dictionary<string, string>? headers = null)
        {
            try
            {
                if (headers != null) _httpClient!.AddHeaders(headers);
                if (Helpers.PluginSettingsHelper.FullLog) PluginContext.Log.Info(_source, $"Request [{requestType}]: {uri}");
                var response = await ResponseAsync(uri, requestType, body);
                // Per-call headers are removed once the response arrives, so they do not carry
                // over to later requests on the shared client.
                if (headers != null) _httpClient!.RemoveHeaders(headers.Keys.ToList());

                var responseBody = await response.Content.ReadAsStringAsync();
                // A 401 clears the flag so the next QuasanixApi call signs in again; any status
                // other than 200 or 404 is thrown and caught below, so the caller receives
                // default.
                if (response.StatusCode == HttpStatusCode.Unauthorized) AuthorizeCompleted = false;
                if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.NotFound)
                    throw new HttpRequestException($"[{_source}] - StatusCode: {response.StatusCode}. Response:\n{responseBody}");

                // Token endpoint responses are never written to the log, even with FullLog on.
                if (Helpers.PluginSettingsHelper.FullLog && !uri.Contains("connect/token")) PluginContext.Log.Info(_source, $"Response: {responseBody}");
                // A 404 is not treated as an error: it yields default, e.g. null for a DTO or
                // false for bool.
                if (response.StatusCode == HttpStatusCode.NotFound) return default!;

                return JsonConvert.DeserializeObject<T>(responseBody)!;
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or HttpRequestException
                or TaskCanceledException
                or AggregateException)
            {
                // Only the four listed exception types are absorbed here; others, such as a JSON
                // parse failure or an unknown request type, propagate to the caller.
                PluginContext.Log.Error(ex);
                PluginContext.Operations.AddErrorMessage("Ошибка отправки запроса во внешний сервис, исправьте данные (BaseUrl\\ClientSecret) в настройках либо обратитесь в техническую поддержку.",
                    Constants.Consts.Sender);
                return default!;
            }
        }

        private static async Task<HttpResponseMessage> ResponseAsync(string uri, RequestType requestType, HttpContent? body)
        {
            return requestType switch
            {
                RequestType.GET => await GetAsync(uri),
                RequestType.POST => await PostAsync(uri, body),
                _ => throw new ArgumentException($"Unknow request type '{requestType}'.")
            };
        }

        private static async Task<HttpResponseMessage> PostAsync(string uri, HttpContent? body)
        {
            // The body is read synchronously only for logging: it is JSON-encoded as a string and
            // then stripped of backslashes, so the log shows the raw text in quotes; token request
            // bodies are skipped.
            if (Helpers.PluginSettingsHelper.FullLog && !uri.Contains("connect/token")) PluginContext.Log.Info(_source, $"Request body: {JsonConvert.SerializeObject(body?.ReadAsStringAsync().Result).Replace(@"\", string.Empty)}");
            return await _httpClient!.PostAsync(uri, body);
        }

        private static async Task<HttpResponseMessage> GetAsync(string uri)
        {
            return await _httpClient!.GetAsync(uri);
        }

        internal static void AddAuthorizeHeader(string tokenType, string accessToken)
            => _httpClient!.DefaultRequestHeaders.Authorization = new(tokenType, accessToken);

        internal static void UpdateTimeout(int seconds)
            => _httpClient!.Timeout = TimeSpan.FromSeconds(seconds);

        /// <summary>
        /// Disposes the static client shared by all instances.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
