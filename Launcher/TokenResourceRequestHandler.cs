/*
 * Checks the bearer token in each request the embedded browser is about to load.
 * OnBeforeResourceLoad takes the token from the Authorization header and passes it to ValidateJwt,
 * which checks an HMAC-SHA512 signature, the exp and iss claims, and returns the uid claim; the
 * Base64Url helpers convert between token text and bytes. A passing token goes to the form, a
 * failing one has its header blanked, and the request always continues. The HMAC key is the
 * LAUNCHER_JWT_SECRET setting; while it is unset, no token passes.
 */
using CefSharp;
using CefSharp.Handler;
using System;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace Launcher
{
    public class TokenResourceRequestHandler : ResourceRequestHandler
    {
        private readonly Form1 _form;
        public TokenResourceRequestHandler(Form1 form)
        {
            _form = form;
        }

        private static readonly string Secret = Environment.GetEnvironmentVariable("LAUNCHER_JWT_SECRET");

        protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)

        {
            string uid;
            var headers = request.Headers;
            // If neither spelling is present, auth is null and the request continues with its
            // headers unchanged.
            var auth = headers["Authorization"] ?? headers["authorization"];
            if (!string.IsNullOrEmpty(auth) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // Seven is the length of "Bearer " including its space.
                var token = auth.Substring(7).Trim();
                if (ValidateJwt(token, out uid))
                {
                    // Invoke runs SetAuthenticatedUser on the form's thread and blocks this
                    // callback until it returns.
                    _form.Invoke(new Action(() => _form.SetAuthenticatedUser(uid, token)));
                }
                else
                {
                    // Passing true overwrites the existing header with an empty value.
                    request.SetHeaderByName("Authorization", "", true);
                }
            }
            return CefReturnValue.Continue;
        }

        private bool ValidateJwt(string token, out string uid)
        {
            uid = null;
            var parts = token.Split('.');
            // A token needs exactly three dot-separated segments, so "a.b" or "a.b.c.d" fail
            // before any hashing.
            if (parts.Length != 3) return false;

            try
            {
                // Vérifie signature avec le secret
                using (var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(Secret)))
                {
                    var sig = hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
                    var expectedSig = Base64UrlEncode(sig);
                    // The recomputed signature is compared as unpadded Base64Url text, so the
                    // match must be exact, including case.
                    if (parts[2] != expectedSig) return false;
                }

                // Décode le payload
                var payload = Base64UrlDecode(parts[1]);
                var json = JObject.Parse(Encoding.UTF8.GetString(payload));

                // Vérifie expiration
                long exp = json.Value<long>("exp");
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // A token with exp 1000 still passes when now is 1000 and fails from 1001.
                if (now > exp) return false;

                // Vérifie emetteur
                if (json.Value<string>("iss") != "prv-ms-auth") return false;

                uid = json.Value<string>("uid");
                return true;
            }
            catch { return false; }
        }

        private string Base64UrlEncode(byte[] input)
        {
            return Convert.ToBase64String(input)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        private byte[] Base64UrlDecode(string input)
        {
            string s = input.Replace('-', '+').Replace('_', '/');
            // A 22-character segment gets "==" and a 23-character one gets "="; a remainder of 1
            // gets none, so FromBase64String throws and ValidateJwt's catch returns false.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
