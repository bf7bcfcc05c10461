using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace EdgeLink
{
    // Signing in on the licence server gives this PC a licence that the server signed.
    // It is kept in Config.Dir and trusted - on arrival and every time it is read back -
    // only when the key that signed it is the one pinned in BuildInfo.
    internal static class Licensing
    {
        /// <summary>
        /// Compared with the licence's device field; must be set before any licence call.
        /// </summary>
        public static string DeviceId = "", DeviceName = "";
        // The address saved in settings; empty means the built-in one.
        public static string ServerSetting = "";
        // Raised from a background thread with "updated", "revoked" or "signedout".
        public static event Action<LicenseInfo, string> LicenseChanged;

        static readonly object gate = new object();
        static string cachedRaw;
        static Dictionary<string, string> cached;
        static volatile bool watching;
        static volatile HttpWebRequest watchRequest;

        static string FilePath { get { return Path.Combine(Config.Dir, "license.dat"); } }

        public static string Server { get { return string.IsNullOrEmpty(ServerSetting) ? BuildInfo.LicenseServer : ServerSetting; } }

        // https:// for real sites; plain http:// only for this PC and private-network addresses.
        public static string NormalizeServer(string raw)
        {
            string s = (raw ?? "").Trim();
            // Empty input keeps the server currently in use.
            if (s.Length == 0) return Server;
            // A bare host name is taken as https.
            if (s.IndexOf("://", StringComparison.Ordinal) < 0) s = "https://" + s;
            Uri u;
            if (!Uri.TryCreate(s, UriKind.Absolute, out u) || u.Host.Length == 0)
                throw new LicenseException("address", "\"" + raw.Trim() + "\" isn't a website address.", 0);
            if (u.Scheme == Uri.UriSchemeHttp)
            {
                if (!OwnNetwork(u)) throw new LicenseException("address", "Plain http:// is only allowed for addresses on your own network. Use https:// for " + u.Host + ".", 0);
            }
            else if (u.Scheme != Uri.UriSchemeHttps)
                throw new LicenseException("address", "The address must start with https://.", 0);
            return (u.GetLeftPart(UriPartial.Authority) + u.AbsolutePath).TrimEnd('/');
        }

        static bool OwnNetwork(Uri u)
        {
            if (u.IsLoopback) return true;
            IPAddress ip;
            // Apart from loopback, only literal IP addresses can count as the own network; host
            // names never do.
            if (!IPAddress.TryParse(u.Host.Trim('[', ']'), out ip)) return false;
            byte[] b = ip.GetAddressBytes();
            // IPv6: link-local, site-local, or unique-local fc00::/7.
            if (b.Length != 4) return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (b[0] & 0xFE) == 0xFC;
            // IPv4: 10/8, 172.16/12, 192.168/16 and link-local 169.254/16.
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        public static bool HasSignIn { get { return Load() != null; } }

        public static LicenseInfo Current() { return Current(DateTime.UtcNow); }

        public static LicenseInfo Current(DateTime utcNow) { return Evaluate(Load(), utcNow); }

        // The status of a licence whose signature was already checked, at the given time.
        internal static LicenseInfo Evaluate(Dictionary<string, string> f, DateTime utcNow)
        {
            var li = new LicenseInfo();
            if (f == null) { li.Status = LicStatus.NotActivated; return li; }
            li.Email = Get(f, "email");
            li.Plan = Get(f, "plan").ToUpperInvariant();
            li.ValidUntil = Date(f, "validUntil");
            li.TokenExpires = Date(f, "renewBy");
            DateTime? issued = Date(f, "issued");
            // Rounded up and never negative, e.g. 1.2 days left shows 2, and a past date shows 0.
            if (li.ValidUntil.HasValue) li.DaysLeft = Math.Max(0, (int)Math.Ceiling((li.ValidUntil.Value - utcNow).TotalDays));
            // The checks run in this order and the first match wins, so a licence for another PC
            // reads as not activated even when revoked or expired.
            if (Get(f, "device") != DeviceId)
            { li.Status = LicStatus.NotActivated; li.Message = "This license belongs to another PC. Please sign in again."; }
            else if (Get(f, "status") == "revoked")
            { li.Status = LicStatus.Revoked; li.Message = "This license was disabled."; }
            // A day of slack for time zones and drifting clocks.
            else if (issued.HasValue && utcNow < issued.Value.AddDays(-1))
            { li.Status = LicStatus.ClockWrong; li.Message = "This PC's date and time are behind the license server's. Fix them, then press Check again."; }
            else if (li.ValidUntil.HasValue && utcNow >= li.ValidUntil.Value)
            { li.Status = LicStatus.Expired; li.Message = "Your trial or license ended on " + li.ValidUntil.Value.ToLocalTime().ToString("d MMM yyyy") + "."; }
            else if (li.TokenExpires.HasValue && utcNow >= li.TokenExpires.Value)
            { li.Status = LicStatus.NeedsOnline; li.Message = "EdgeLink needs to reach the license server to renew your license. Connect to the internet and press Check again."; }
            else li.Status = LicStatus.Valid;
            return li;
        }

        public static void SignIn(string server, string email, string password)
        {
            string raw = Post(server, "/api/license/signin", "email=" + Esc(email) + "&password=" + Esc(password) + "&device=" + Esc(DeviceId) + "&name=" + Esc(DeviceName));
            Store(raw);
        }

        // Renews the licence. A server that no longer knows this PC signs it out.
        public static void Refresh()
        {
            Dictionary<string, string> f = Load();
            if (f == null) return;
            string raw;
            try { raw = Post(Server, "/api/license/refresh", "token=" + Esc(Get(f, "token")) + "&device=" + Esc(DeviceId)); }
            catch (LicenseException le)
            {
                // Only 401 and 410 mean the server no longer knows this token; any other failure
                // is rethrown and the stored licence is kept.
                if (le.Http != 401 && le.Http != 410) throw;
                Forget();
                Raise(Current(), "signedout");
                return;
            }
            // Listeners hear about it only when the stored answer actually changed.
            string before = cachedRaw;
            Store(raw);
            if (raw.Trim() == (before ?? "").Trim()) return;
            LicenseInfo li = Current();
            Raise(li, li.Status == LicStatus.Revoked ? "revoked" : "updated");
        }

        public static LicenseInfo EnsureValid(bool online)
        {
            // A failed refresh is ignored; the stored licence is judged as it is, and renewBy
            // decides when it needs the server again.
            if (online && HasSignIn) { try { Refresh(); } catch (LicenseException) { } }
            return Current();
        }

        public static void SignOut()
        {
            Dictionary<string, string> f = Load();
            // Signed out locally first, whether or not the server can be told.
            Forget();
            if (f == null) return;
            string server = Server, body = "token=" + Esc(Get(f, "token")) + "&device=" + Esc(DeviceId);
            // The server is told in the background; this PC is signed out either way.
            new Thread(delegate() { try { Post(server, "/api/license/signout", body); } catch { } }) { IsBackground = true }.Start();
        }

        // Live sync: the server holds a request open and answers when this PC's licence changes.
        public static void StartWatching()
        {
            if (watching) return;
            watching = true;
            new Thread(delegate()
            {
                int wait = 30000;
                while (watching)
                {
                    Dictionary<string, string> f = Load();
                    if (f == null) { Thread.Sleep(5000); continue; }
                    try
                    {
                        // The server may hold this request up to 120 s; an answer triggers a
                        // refresh, while a timeout counts as a failure and backs off.
                        Post(Server, "/api/license/watch", "token=" + Esc(Get(f, "token")) + "&device=" + Esc(DeviceId), 120000);
                        // Skipped when StopWatching was called while the request was held.
                        if (watching) Refresh();
                        wait = 30000;
                    }
                    catch
                    {
                        // Back off while the server can't be reached: 30 s, doubling up to 10 min.
                        for (int t = 0; t < wait && watching; t += 500) Thread.Sleep(500);
                        wait = Math.Min(wait * 2, 600000);
                    }
                }
            }) { IsBackground = true, Name = "EdgeLink license sync" }.Start();
        }

        public static void StopWatching()
        {
            watching = false;
            var r = watchRequest;
            // Aborting the held request makes the watch thread's Post throw, so it stops without
            // waiting out the 120 s.
            if (r != null) try { r.Abort(); } catch { }
        }

        static void Raise(LicenseInfo li, string reason) { var h = LicenseChanged; if (h != null) { try { h(li, reason); } catch { } } }

        // Keeps a server answer only when its signature checks out.
        static void Store(string raw)
        {
            // Nothing is written to disk unless its signature checks out.
            Dictionary<string, string> f = Verify(raw);
            if (f == null) throw new LicenseException("signature", "The license server's answer could not be verified, so it was not accepted.", 0);
            // A validly signed licence for another device is refused as well.
            if (Get(f, "device") != DeviceId) throw new LicenseException("device", "The license server sent a license for another PC.", 0);
            lock (gate)
            {
                Directory.CreateDirectory(Config.Dir);
                File.WriteAllText(FilePath, raw);
                cachedRaw = raw; cached = f;
            }
        }

        static void Forget()
        {
            lock (gate)
            {
                try { File.Delete(FilePath); } catch { }
                cachedRaw = null; cached = null;
            }
        }

        // The stored licence's fields, or null when there is none or it fails the check.
        static Dictionary<string, string> Load()
        {
            lock (gate)
            {
                string raw;
                try { raw = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; } catch { raw = null; }
                if (raw == null) { cachedRaw = null; cached = null; return null; }
                // Verified again whenever the file text changes; a failed check caches null, so
                // that licence reads as absent.
                if (raw != cachedRaw) { cachedRaw = raw; cached = Verify(raw); }
                return cached;
            }
        }

        // license=, signature= and key= lines, each base64: the licence text, its RSA-SHA256
        // signature and the public key (.NET XML form) that made it.
        internal static Dictionary<string, string> Verify(string raw)
        {
            Dictionary<string, string> outer = Lines(raw);
            string lic, sig, key;
            if (!outer.TryGetValue("license", out lic) || !outer.TryGetValue("signature", out sig) || !outer.TryGetValue("key", out key)) return null;
            try
            {
                byte[] keyBytes = Convert.FromBase64String(key), data = Convert.FromBase64String(lic);
                using (var sha = SHA256.Create())
                    if (BitConverter.ToString(sha.ComputeHash(keyBytes)).Replace("-", "").ToLowerInvariant() != BuildInfo.PinnedKeySha256) return null;
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(Encoding.UTF8.GetString(keyBytes));
                    if (!rsa.VerifyData(data, Convert.FromBase64String(sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
                }
                // Fields come only from the signed bytes; other outer lines are ignored.
                return Lines(Encoding.UTF8.GetString(data));
            }
            catch { return null; }
        }

        static string Post(string server, string path, string form, int timeoutMs = 15000)
        {
            var req = (HttpWebRequest)WebRequest.Create(server + path);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.UserAgent = "EdgeLink/2.0";
            req.Timeout = req.ReadWriteTimeout = timeoutMs;
            // Remembered so StopWatching can abort it.
            if (path.EndsWith("/watch")) watchRequest = req;
            byte[] body = Encoding.UTF8.GetBytes(form);
            try
            {
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
            }
            catch (WebException we)
            {
                var resp = we.Response as HttpWebResponse;
                // No HTTP response at all (offline, timeout, abort) is reported with code 0.
                if (resp == null) throw new LicenseException("offline", "Can't reach the license server at " + server + ". Check your internet connection and the website address.", 0);
                int code = (int)resp.StatusCode;
                string msg;
                using (resp) using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) msg = r.ReadToEnd().Trim();
                // Server text is capped at 300 characters before it is shown.
                if (msg.Length > 300) msg = msg.Substring(0, 300);
                // 5xx reads as a server fault; other codes pass the server's own text on. The code
                // is kept for Refresh's 401/410 check.
                if (code >= 500) throw new LicenseException("server", "The license server has a problem (HTTP " + code + "). Please try again later.", code);
                throw new LicenseException("denied", msg.Length > 0 ? msg : "The license server refused the request (HTTP " + code + ").", code);
            }
            finally { if (ReferenceEquals(watchRequest, req)) watchRequest = null; }
        }

        static Dictionary<string, string> Lines(string text)
        {
            var d = new Dictionary<string, string>();
            foreach (string line in (text ?? "").Split('\n'))
            {
                int eq = line.IndexOf('=');
                // Split at the first '=', so values such as base64 padding keep theirs; lines
                // without a key are skipped and later duplicates win.
                if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return d;
        }

        static string Get(Dictionary<string, string> f, string k) { string v; return f.TryGetValue(k, out v) ? v : ""; }

        static DateTime? Date(Dictionary<string, string> f, string k)
        {
            DateTime d;
            // A date without a time zone is read as UTC.
            if (DateTime.TryParse(Get(f, k), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)) return d;
            return null;
        }

        static string Esc(string s) { return Uri.EscapeDataString(s ?? ""); }
    }
}
