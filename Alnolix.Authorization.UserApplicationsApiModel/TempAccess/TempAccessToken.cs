/*
 * Turns an expiry time and request code, plus the ISignable signature over them, into one text
 * code and back. ToString reverses each field, Base64-encodes its UTF-8 bytes and joins the
 * results with hyphens, which standard Base64 never contains. ParseCode undoes the same steps with
 * the same field order.
 */
using System;
using System.Text;

namespace Alnolix.Authorization.UserApplicationsApiModel.TempAccess
{
    public class TempAccessToken : ISignable
    {
        /// <summary>
        /// A static field: System.Text.Json writes neither fields nor statics, so it is not part of
        /// the signed data.
        /// </summary>
        public static TimeSpan MaxDuration = TimeSpan.FromHours(72);
        private static string _delimiter = "-";
        public DateTimeOffset ValidUntil { get; set; }
        public string RequestCode { get; set; } = null!;
        public string? Signature { get; set; }

        public static TempAccessToken ParseCode(string codeString)
        {
            // Split sits outside the try, so null input throws NullReferenceException, not
            // ArgumentException; parts past the third are ignored.
            var parts = codeString.Split(new[] { _delimiter }, StringSplitOptions.None);

            try
            {
                var ticks = long.Parse(Decode(parts[0]));
                // Read as UTC, so a ValidUntil at +02:00 comes back as the same instant at offset
                // zero.
                var date = new DateTimeOffset(ticks, TimeSpan.Zero);
                var requestCode = Decode(parts[1]);
                var signature = Decode(parts[2]);

                return new TempAccessToken
                {
                    ValidUntil = date,
                    RequestCode = requestCode,
                    Signature = signature
                };
            }
            catch (Exception ex)
            {
                // Fewer than three parts, bad Base64 and non-numeric ticks all land here, with the
                // cause kept as InnerException.
                throw new ArgumentException("invalid code syntax", ex);
            }
        }

        public override string ToString()
        {
            var s1 = Encode(ValidUntil.UtcTicks.ToString());
            // Signature must be set, since Reverse throws on null.
            var s2 = Encode(Signature);
            var s3 = Encode(RequestCode);

            // Order is UTC ticks, RequestCode, Signature, matching the indices ParseCode reads.
            return s1 + _delimiter + s3 + _delimiter + s2;
        }

        /// <summary>
        /// For example, "abc" becomes the Base64 of "cba", which is "Y2Jh".
        /// </summary>
        private static string Encode(string s)
        {
            var reversed = Reverse(s);

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(reversed));
        }

        private static string Decode(string s)
        {
            var b = Convert.FromBase64String(s);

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
