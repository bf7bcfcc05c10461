using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;

namespace EdgeLink
{
    // One encrypted, authenticated TCP link. Both ends derive their keys from the
    // pairing key and both ends' nonces, so the key itself never crosses the wire.
    // Frame: length (4) | IV (16) | AES-CBC(type | payload) | HMAC-SHA256 (32) over
    // the frame's sequence number, length, IV and ciphertext.
    internal sealed class SecureChannel : IDisposable
    {
        private const int MaxFrame = 64 << 20;
        private const int Iterations = 10000;

        private readonly Socket sock;
        private readonly NetworkStream stream;
        private readonly Aes aesOut = Aes.Create(), aesIn = Aes.Create();
        private readonly HMACSHA256 macOut, macIn;
        private readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
        private readonly object sendLock = new object();
        private long seqOut, seqIn;
        private volatile bool disposed;

        private SecureChannel(Socket s, byte[] keys, bool isClient)
        {
            sock = s;
            stream = new NetworkStream(s, false);
            // 0-31 client->server cipher, 32-63 its MAC, 64-95 server->client cipher, 96-127 its MAC.
            int o = isClient ? 0 : 64, i = isClient ? 64 : 0;
            aesOut.Key = Slice(keys, o, 32); macOut = new HMACSHA256(Slice(keys, o + 32, 32));
            aesIn.Key = Slice(keys, i, 32); macIn = new HMACSHA256(Slice(keys, i + 32, 32));
        }

        public static SecureChannel Handshake(Socket s, string passphrase, bool isClient, int timeoutMs)
        {
            s.NoDelay = true;
            int oldRecv = s.ReceiveTimeout, oldSend = s.SendTimeout;
            s.ReceiveTimeout = timeoutMs; s.SendTimeout = timeoutMs;
            byte[] mine = new byte[17], theirs = new byte[17];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(mine);
            mine[0] = Msg.Auth;
            using (var ns = new NetworkStream(s, false))
            {
                ns.Write(mine, 0, mine.Length);
                if (!ReadFull(ns, theirs, 0, theirs.Length) || theirs[0] != Msg.Auth) throw new InvalidDataException("not an EdgeLink peer");
            }
            byte[] salt = new byte[32];
            Buffer.BlockCopy(isClient ? mine : theirs, 1, salt, 0, 16);
            Buffer.BlockCopy(isClient ? theirs : mine, 1, salt, 16, 16);
            byte[] keys;
            using (var kdf = new Rfc2898DeriveBytes(passphrase ?? "", salt, Iterations)) keys = kdf.GetBytes(128);
            var ch = new SecureChannel(s, keys, isClient);
            try
            {
                // Each end echoes the other's nonce under its own keys; only a peer with the same
                // pairing key produces a frame that authenticates.
                ch.Send(Msg.Auth, theirs, 1, 16);
                byte type; byte[] echo;
                bool ok;
                try { ok = ch.Receive(out type, out echo) && type == Msg.Auth && echo.Length == 16; }
                catch (CryptographicException) { ok = false; echo = null; }
                if (ok) for (int k = 0; k < 16; k++) ok &= echo[k] == mine[k + 1];
                if (!ok) throw new AuthenticationException("The pairing key does not match.");
                s.ReceiveTimeout = oldRecv; s.SendTimeout = oldSend;
                return ch;
            }
            catch { ch.Dispose(); throw; }
        }

        public void Send(byte type) { Send(type, new byte[0], 0, 0); }

        public void Send(byte type, byte[] buf, int off, int len)
        {
            byte[] plain = new byte[len + 1];
            plain[0] = type;
            Buffer.BlockCopy(buf, off, plain, 1, len);
            lock (sendLock)
            {
                byte[] iv = new byte[16];
                rng.GetBytes(iv);
                byte[] cipher;
                using (var enc = aesOut.CreateEncryptor(aesOut.Key, iv)) cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                int body = 16 + cipher.Length + 32;
                byte[] frame = new byte[4 + body];
                Wire.PutInt(frame, 0, body);
                Buffer.BlockCopy(iv, 0, frame, 4, 16);
                Buffer.BlockCopy(cipher, 0, frame, 20, cipher.Length);
                byte[] tag = Tag(macOut, seqOut++, frame, 4 + 16 + cipher.Length);
                Buffer.BlockCopy(tag, 0, frame, frame.Length - 32, 32);
                stream.Write(frame, 0, frame.Length);
            }
        }

        // False when the peer closed the link between frames. Not thread-safe: one reader per channel.
        public bool Receive(out byte type, out byte[] payload)
        {
            type = 0; payload = null;
            byte[] head = new byte[4];
            if (!ReadFull(stream, head, 0, 4)) return false;
            int body = Wire.GetInt(head, 0);
            if (body < 16 + 16 + 32 || body > MaxFrame || (body - 48) % 16 != 0) throw new InvalidDataException("bad frame length");
            byte[] frame = new byte[4 + body];
            Buffer.BlockCopy(head, 0, frame, 0, 4);
            if (!ReadFull(stream, frame, 4, body)) throw new EndOfStreamException("link closed mid-frame");
            byte[] tag = Tag(macIn, seqIn++, frame, frame.Length - 32);
            int diff = 0;
            for (int k = 0; k < 32; k++) diff |= tag[k] ^ frame[frame.Length - 32 + k];
            if (diff != 0) { Dispose(); throw new CryptographicException("A frame failed its integrity check."); }
            byte[] plain;
            using (var dec = aesIn.CreateDecryptor(aesIn.Key, Slice(frame, 4, 16))) plain = dec.TransformFinalBlock(frame, 20, body - 48);
            if (plain.Length < 1) throw new InvalidDataException("empty frame");
            type = plain[0];
            payload = Slice(plain, 1, plain.Length - 1);
            return true;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { sock.Shutdown(SocketShutdown.Both); } catch { }
            try { sock.Close(); } catch { }
        }

        private static byte[] Tag(HMACSHA256 mac, long seq, byte[] frame, int len)
        {
            byte[] s = BitConverter.GetBytes(seq);
            mac.TransformBlock(s, 0, 8, null, 0);
            mac.TransformFinalBlock(frame, 0, len);
            return mac.Hash;
        }

        private static bool ReadFull(Stream s, byte[] b, int off, int len)
        {
            int got = 0;
            while (got < len)
            {
                int n = s.Read(b, off + got, len - got);
                if (n <= 0) { if (got == 0) return false; throw new EndOfStreamException(); }
                got += n;
            }
            return true;
        }

        private static byte[] Slice(byte[] b, int off, int len)
        {
            byte[] r = new byte[len];
            Buffer.BlockCopy(b, off, r, 0, len);
            return r;
        }
    }
}
