/*
 * Decodes the payload of a JWT into a claim dictionary whose names match regardless of case, and
 * derives single claims and the expiry from it. Only the middle, base64url-encoded segment is
 * read. ReadClaims feeds GetClaim and GetExpiryUtc, and IsExpired builds on GetExpiryUtc. Every
 * method returns null or false on malformed input instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SoltaTor.Services
{
    /// <summary>
    /// Reads access-token claims for client UI only. Revit must never trust these bytes
    /// as license authority; the backend remains authoritative.
    /// </summary>
    public static class JwtDecoder
    {
        public static IReadOnlyDictionary<string, object> ReadClaims(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return null;

            try
            {
                string[] parts = token.Split('.');
                // Only the header and payload segments are required, so a token with no dot
                // returns null.
                if (parts.Length < 2) return null;

                byte[] payloadBytes = Base64UrlDecode(parts[1]);
                if (payloadBytes == null) return null;

                string payloadJson = Encoding.UTF8.GetString(payloadBytes);
                JObject payload = JsonConvert.DeserializeObject<JObject>(payloadJson);
                if (payload == null) return null;

                // If the payload holds two names that differ only in case, the later one wins.
                var claims = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (JProperty property in payload.Properties())
                {
                    // Objects and arrays stay as JToken values, while scalars become plain values
                    // such as long, double, string or bool.
                    claims[property.Name] = property.Value?.Type == JTokenType.Object ||
                                              property.Value?.Type == JTokenType.Array
                        ? property.Value
                        : property.Value?.ToObject<object>();
                }
                return claims;
            }
            catch
            {
                return null;
            }
        }

        public static string GetClaim(string token, string claimName)
        {
            IReadOnlyDictionary<string, object> claims = ReadClaims(token);
            if (claims == null || string.IsNullOrEmpty(claimName))
                return null;

            // Nested objects and arrays come back as their JSON text through ToString.
            return claims.TryGetValue(claimName, out object value) && value != null
                ? value.ToString()
                : null;
        }

        public static DateTime? GetExpiryUtc(string token)
        {
            IReadOnlyDictionary<string, object> claims = ReadClaims(token);
            if (claims == null || !claims.TryGetValue("exp", out object expObj) || expObj == null)
                return null;

            try
            {
                // exp is seconds since the Unix epoch. Convert accepts an integer, a fractional
                // number (which it rounds) or a numeric string; anything else lands in the catch
                // and gives null.
                long unix = Convert.ToInt64(expObj);
                return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
            }
            catch
            {
                return null;
            }
        }

        public static bool IsExpired(string token, TimeSpan? skew = null)
        {
            DateTime? expiry = GetExpiryUtc(token);
            // A token without a readable exp is treated as not expired.
            if (expiry == null) return false;
            TimeSpan margin = skew ?? TimeSpan.FromSeconds(60);
            // The margin is added to the expiry to allow for clock skew. With exp at 1000 seconds
            // and the default 60, the token counts as expired from 1060 onwards.
            return DateTime.UtcNow >= expiry.Value + margin;
        }

        private static byte[] Base64UrlDecode(string input)
        {
            if (string.IsNullOrEmpty(input)) return null;
            try
            {
                // Converts the URL-safe alphabet back to standard base64 and restores the padding
                // that base64url drops. A 3-character tail such as abc becomes abc=, while a
                // remainder of 1 can never be valid base64 and returns null.
                string s = input.Replace('-', '+').Replace('_', '/');
                switch (s.Length % 4)
                {
                    case 2: s += "=="; break;
                    case 3: s += "="; break;
                    case 0: break;
                    default: return null;
                }
                return Convert.FromBase64String(s);
            }
            catch
            {
                return null;
            }
        }
    }
}
