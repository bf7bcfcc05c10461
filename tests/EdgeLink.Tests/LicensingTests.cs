using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace EdgeLink.Tests
{
    public class LicensingTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "edgelink-lic-" + Guid.NewGuid().ToString("N"));

        public LicensingTests()
        {
            Config.DirOverride = dir;
            // Licensing keeps static state, so the device id and server setting are fixed for each
            // test.
            Licensing.DeviceId = "dev-1";
            Licensing.ServerSetting = "";
        }

        public void Dispose() { Config.DirOverride = null; }

        private static LicenseException Refused(Action a) { return Assert.Throws<LicenseException>(a); }

        [Fact]
        public void AddressRules()
        {
            // Trims the input, adds https to a bare host and drops the trailing slash.
            Assert.Equal("https://licenses.example.com", Licensing.NormalizeServer(" licenses.example.com/ "));
            Assert.Equal("https://licenses.example.com/api", Licensing.NormalizeServer("https://licenses.example.com/api/"));
            Assert.Equal("http://127.0.0.1:8765", Licensing.NormalizeServer("http://127.0.0.1:8765"));
            Assert.Equal("http://localhost:8765", Licensing.NormalizeServer("http://localhost:8765"));
            Assert.Equal("http://192.168.1.20", Licensing.NormalizeServer("http://192.168.1.20"));
            Assert.Equal("http://172.20.0.5", Licensing.NormalizeServer("http://172.20.0.5"));
            Assert.Equal(BuildInfo.LicenseServer, Licensing.NormalizeServer(""));
            Assert.Equal("address", Refused(() => Licensing.NormalizeServer("ftp://x")).Code);
            Assert.Equal("address", Refused(() => Licensing.NormalizeServer("http://licenses.example.com")).Code);
            Assert.Equal("address", Refused(() => Licensing.NormalizeServer("http://172.32.0.5")).Code);
            // http with no host is refused.
            Assert.Equal("address", Refused(() => Licensing.NormalizeServer("http://")).Code);
        }

        [Fact]
        public void ServerErrorsCarryTheirCodes()
        {
            string stub = Environment.GetEnvironmentVariable("LICENSE_STUB_URL");
            Assert.False(string.IsNullOrEmpty(stub), "build.sh starts the licence-server stand-in");
            var e = Refused(() => Licensing.SignIn(stub, "me@example.com", "pw"));
            Assert.Equal("denied", e.Code);
            Assert.Contains("refuses", e.Message);
            Assert.False(Licensing.HasSignIn);

            // Takes a free port and then closes the listener, so the connection is refused and the
            // result is "offline".
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int closed = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Assert.Equal("offline", Refused(() => Licensing.SignIn("http://127.0.0.1:" + closed, "me@example.com", "pw")).Code);

            using (var s = new OneAnswer(503, "down"))
                Assert.Equal("server", Refused(() => Licensing.SignIn(s.Url, "me@example.com", "pw")).Code);
        }

        [Fact]
        public void LicenceSignedByAnotherKeyIsRefused()
        {
            string raw;
            // A freshly generated key pair. The signature verifies only against the public key
            // shipped inside the answer itself.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                byte[] lic = Encoding.UTF8.GetBytes("email=me@example.com\nplan=PRO\ndevice=dev-1\nstatus=active\n");
                byte[] key = Encoding.UTF8.GetBytes(rsa.ToXmlString(false));
                byte[] sig = rsa.SignData(lic, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                raw = "license=" + Convert.ToBase64String(lic) + "\nsignature=" + Convert.ToBase64String(sig) + "\nkey=" + Convert.ToBase64String(key) + "\n";
            }
            using (var s = new OneAnswer(200, raw))
                Assert.Equal("signature", Refused(() => Licensing.SignIn(s.Url, "me@example.com", "pw")).Code);
            // A refused sign-in writes no license.dat.
            Assert.False(File.Exists(Path.Combine(dir, "license.dat")));

            // Planted in the settings folder, it is refused on reading too.
            Directory.CreateDirectory(dir);
            // Planted directly, skipping sign-in. Reading the file must check the signature as
            // well.
            File.WriteAllText(Path.Combine(dir, "license.dat"), raw);
            Assert.False(Licensing.HasSignIn);
            Assert.Equal(LicStatus.NotActivated, Licensing.Current().Status);
            Assert.False(Licensing.EnsureValid(true).Usable);
        }

        [Fact]
        public void StatusFollowsTheLicenceDates()
        {
            // A fixed "now" keeps the date rules deterministic.
            var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            Func<string, LicenseInfo> at = extra =>
            {
                var f = new Dictionary<string, string> { { "device", "dev-1" }, { "plan", "trial" }, { "issued", "2026-05-30T00:00:00Z" } };
                // "k=v;k=v" pairs override or add to the base fields.
                foreach (string kv in extra.Split(';')) if (kv.Length > 0) f[kv.Split('=')[0]] = kv.Split('=')[1];
                return Licensing.Evaluate(f, now);
            };
            LicenseInfo li = at("validUntil=2026-06-04T00:00:00Z;renewBy=2026-06-02T00:00:00Z");
            Assert.Equal(LicStatus.Valid, li.Status);
            // From 06-01 12:00 to 06-04 00:00 is 2.5 days, reported as 3.
            Assert.Equal(3, li.DaysLeft);
            Assert.Equal("TRIAL", li.Plan);
            // Without validUntil the licence counts as lifetime.
            Assert.True(at("").Lifetime);
            // Expired one minute before "now".
            Assert.Equal(LicStatus.Expired, at("validUntil=2026-06-01T11:59:00Z").Status);
            // renewBy has passed while validUntil is still ahead.
            Assert.Equal(LicStatus.NeedsOnline, at("validUntil=2026-06-04T00:00:00Z;renewBy=2026-06-01T00:00:00Z").Status);
            // Issued two days after "now".
            Assert.Equal(LicStatus.ClockWrong, at("issued=2026-06-03T00:00:00Z").Status);
            Assert.Equal(LicStatus.Revoked, at("status=revoked").Status);
            // A licence for another device counts the same as no licence.
            Assert.Equal(LicStatus.NotActivated, at("device=another-pc").Status);
            Assert.Equal(LicStatus.NotActivated, Licensing.Evaluate(null, now).Status);
        }

        // Answers one request with a fixed status and body on 127.0.0.1.
        private sealed class OneAnswer : IDisposable
        {
            private readonly HttpListener http = new HttpListener();
            public readonly string Url;

            public OneAnswer(int status, string body)
            {
                // Borrows a free port by opening and closing a listener.
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                http.Prefixes.Add(Url + "/");
                http.Start();
                // Serves exactly one request. The background thread cannot keep the test process
                // alive.
                new Thread(() =>
                {
                    try
                    {
                        var c = http.GetContext();
                        byte[] b = Encoding.UTF8.GetBytes(body);
                        c.Response.StatusCode = status;
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Stop ends a pending GetContext with an exception, which the thread swallows.
            /// </summary>
            public void Dispose() { try { http.Stop(); } catch { } }
        }
    }
}
