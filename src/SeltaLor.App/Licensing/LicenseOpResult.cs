using System.Collections.Generic;

namespace SeltaLor.App.Licensing
{
    /// <summary>Outcome of an activation, revalidation or release.</summary>
    public sealed class LicenseOpResult
    {
        public LicenseOpResult(bool success, TransportClass transport, string? messageKey, string? errorCode)
        {
            Success = success;
            Transport = transport;
            MessageKey = messageKey;
            ErrorCode = errorCode;
        }

        public bool Success { get; }
        public TransportClass Transport { get; }
        /// <summary>Localisation key; always set when the operation failed.</summary>
        public string? MessageKey { get; }
        /// <summary>Error code the server sent (shown as "Lic.Err." + code); null otherwise.</summary>
        public string? ErrorCode { get; }

        public static LicenseOpResult Ok() => new LicenseOpResult(true, TransportClass.Ok, null, null);

        public static LicenseOpResult Failed(TransportClass transport, string messageKey, string? errorCode = null)
            => new LicenseOpResult(false, transport, messageKey, errorCode);
    }

    /// <summary>
    /// One request/reply with the licence server: transport class, HTTP status and the reply's
    /// fields (a flat JSON object of strings and integers).
    /// </summary>
    public sealed class ServerExchange
    {
        public ServerExchange(TransportClass transport, int httpStatus, IReadOnlyDictionary<string, object>? data)
        {
            Transport = transport;
            HttpStatus = httpStatus;
            Data = data;
        }

        public TransportClass Transport { get; }
        /// <summary>0 when no HTTP reply arrived.</summary>
        public int HttpStatus { get; }
        /// <summary>Fields of the reply; null when none could be read.</summary>
        public IReadOnlyDictionary<string, object>? Data { get; }

        public string? ErrorCode => Str(LicenseServerClient.KeyErrorCode);

        /// <summary>The server answered with a 2xx status and sent no error code.</summary>
        public bool Success => Transport == TransportClass.Ok && HttpStatus >= 200 && HttpStatus < 300 && ErrorCode == null;

        /// <summary>An integer field is true when not 0; a string field when it reads "true".</summary>
        public bool Bool(string key)
        {
            if (Data == null || !Data.TryGetValue(key, out var v)) return false;
            if (v is long l) return l != 0;
            return v is string s && string.Equals(s, "true", System.StringComparison.OrdinalIgnoreCase);
        }

        public string? Str(string key)
        {
            if (Data == null || !Data.TryGetValue(key, out var v)) return null;
            return v as string;
        }
    }
}
