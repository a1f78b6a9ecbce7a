/*
 * Turns a code string into a TempAccessToken. The first three dash-separated parts are each
 * Base64-decoded, read as UTF-8 and reversed, giving the expiry ticks, the request code and the
 * signature.
 */
using System;
using System.Text;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel.TempAccess
{
    /// <summary>
    /// Sign over this object's JSON covers ValidUntil and RequestCode.
    /// </summary>
    public class TempAccessToken : ISignable
    {
        public static TimeSpan MaxDuration = TimeSpan.FromHours(72);
        private static string _delimiter = "-";
        public DateTimeOffset ValidUntil { get; set; }
        public string RequestCode { get; set; } = null!;
        public string? Signature { get; set; }

        public static TempAccessToken ParseCode(string codeString)
        {
            // Parts beyond the third are ignored; fewer than three, bad Base64 or non-numeric
            // ticks all surface as ArgumentException.
            var parts = codeString.Split(new[] { _delimiter }, StringSplitOptions.None);

            try
            {
                var ticks = long.Parse(Decode(parts[0]));
                // The zero offset makes the ticks a UTC instant. Ticks outside the DateTimeOffset
                // range throw, which becomes the ArgumentException below.
                var date = new DateTimeOffset(ticks, TimeSpan.Zero);
                var requestCode = Decode(parts[1]);
                var signature = Decode(parts[2]);

                // The signature is only stored here. It is checked separately through
                // HasValidSignature, as OfflineApplicationsCache does.
                return new TempAccessToken
                {
                    ValidUntil = date,
                    RequestCode = requestCode,
                    Signature = signature
                };
            }
            catch (Exception ex)
            {
                throw new ArgumentException("invalid code syntax", ex);
            }
        }

        private static string Decode(string s)
        {
            var b = Convert.FromBase64String(s);

            // Example: decoded text "cba" comes back as "abc".
            return Reverse(Encoding.UTF8.GetString(b));
        }

        private static string Reverse(string s)
        {
            var chars = s.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }
    }
}
