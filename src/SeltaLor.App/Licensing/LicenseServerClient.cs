using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using SeltaLor.Licensing.Crypto;

namespace SeltaLor.App.Licensing
{
    /// <summary>
    /// HTTP client of the licence server, whose base URL is the app setting
    /// <see cref="SettingKey"/> (App.config appSettings). Requests and replies are flat JSON
    /// objects of strings and integers (CanonicalJson out, StrictJsonParser in); every failure is
    /// classified into a <see cref="TransportClass"/>.
    /// </summary>
    public sealed class LicenseServerClient
    {
        public const string SettingKey = "LicenseServerUrl";
        /// <summary>Used when the setting is absent or not an absolute http(s) URL.</summary>
        public const string DefaultBaseUrl = "http://127.0.0.1:47811/";

        internal const string KeyErrorCode = "errorCode";
        internal const string KeyToken = "token";
        internal const string KeyRevokedKids = "revokedKids";

        /// <summary>Fields a reply may carry; any other field makes the reply unreadable.</summary>
        private static readonly HashSet<string> ReplyKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            KeyErrorCode, KeyToken, KeyRevokedKids,
            "updateAvailable", "accessible", "forfaitRequired", "latestVersion",
        };

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        private readonly Uri _baseUrl;

        public LicenseServerClient(Uri baseUrl)
        {
            _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
        }

        public static LicenseServerClient FromSettings()
        {
            string? configured = null;
            try { configured = ConfigurationManager.AppSettings[SettingKey]; }
            catch (ConfigurationErrorsException) { }
            return new LicenseServerClient(ParseBaseUrl(configured) ?? new Uri(DefaultBaseUrl));
        }

        private static Uri? ParseBaseUrl(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var t = text!.Trim();
            // Relative paths are resolved under the base URL, so it must end with a slash.
            if (!t.EndsWith("/", StringComparison.Ordinal)) t += "/";
            if (!Uri.TryCreate(t, UriKind.Absolute, out var uri)) return null;
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ? uri : null;
        }

        public Task<ServerExchange> PostAsync(string path, IReadOnlyDictionary<string, object> fields)
        {
            var content = new ByteArrayContent(CanonicalJson.Serialize(fields));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, path)) { Content = content });
        }

        public Task<ServerExchange> GetAsync(string path)
            => SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, path)));

        private static async Task<ServerExchange> SendAsync(HttpRequestMessage request)
        {
            try
            {
                using (request)
                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    int status = (int)response.StatusCode;
                    byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    var data = TryParse(body);
                    // A reply the server meant (a readable JSON object, granting or refusing) is
                    // an Ok transport; a server failure or a foreign page is an HTTP error.
                    if (data == null || status >= 500) return new ServerExchange(TransportClass.HttpError, status, null);
                    return new ServerExchange(TransportClass.Ok, status, data);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException
                                       || ex is WebException || ex is IOException || ex is SocketException)
            {
                return new ServerExchange(Classify(ex), 0, null);
            }
        }

        private static Dictionary<string, object>? TryParse(byte[] body)
        {
            if (body == null || body.Length == 0) return null;
            try { return StrictJsonParser.Parse(body, ReplyKeys); }
            catch (StrictJsonException) { return null; }
            catch (OverflowException) { return null; }
        }

        /// <summary>Walks the exception chain: TLS failures first, then HTTP protocol errors; the rest is no internet.</summary>
        internal static TransportClass Classify(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is AuthenticationException) return TransportClass.TlsFailed;
                if (e is WebException we)
                {
                    switch (we.Status)
                    {
                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.SecureChannelFailure:
                            return TransportClass.TlsFailed;
                        case WebExceptionStatus.ProtocolError:
                        case WebExceptionStatus.ServerProtocolViolation:
                            return TransportClass.HttpError;
                    }
                }
            }
            return TransportClass.NoInternet;
        }

        internal static string MessageKeyFor(TransportClass transport)
        {
            switch (transport)
            {
                case TransportClass.TlsFailed: return "Lic.Conn.TlsFailed";
                case TransportClass.HttpError: return "Lic.Conn.ServerError";
                case TransportClass.NoInternet: return "Lic.Conn.NoInternet";
                default: return "Lic.Conn.Ok";
            }
        }
    }
}
