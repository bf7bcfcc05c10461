using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EdgeLink
{
    // Keeps the clipboard in step across PCs over the data channels: text, images,
    // and files or folders (sent as a batch, received into a folder of their own).
    internal sealed class ClipboardSync : IDisposable
    {
        /// <summary>
        /// File contents go out in messages of at most 256 KiB.
        /// </summary>
        private const int Chunk = 256 * 1024;

        // The data channels to send to. The host that owns this sets it.
        public Func<List<SecureChannel>> GetChannels;

        private readonly Config cfg;
        private readonly Action<string> log;
        private readonly object sendLock = new object();
        // What was sent or applied last, so the clipboard change our own apply causes isn't sent back.
        private volatile string lastSig;
        private volatile bool disposed;

        // The batch being received.
        private string recvDir;
        private readonly List<string> recvTop = new List<string>();
        private FileStream recvFile;
        private bool recvSkip;

        public ClipboardSync(Config cfg, Action<string> log) { this.cfg = cfg; this.log = log; }

        public static string ReceiveRoot { get { return Path.Combine(Path.GetTempPath(), "EdgeLink", "Received"); } }

        // This PC's clipboard changed: send it to the others, off the UI thread.
        public void NotifyLocalChange()
        {
            if (!cfg.SyncClipboard || disposed) return;
            string text = null; byte[] png = null; List<string> files = null;
            // Reads the clipboard on an STA thread and waits for it; an exception there leaves
            // everything null and nothing is sent.
            OnSta(delegate
            {
                if (Clipboard.ContainsFileDropList()) { files = new List<string>(); foreach (string f in Clipboard.GetFileDropList()) files.Add(f); }
                else if (Clipboard.ContainsText()) text = Clipboard.GetText();
                else if (Clipboard.ContainsImage()) using (Image img = Clipboard.GetImage()) if (img != null) png = Png(img);
            });
            // File lists are signed by their paths, text and images by the SHA-256 of their bytes;
            // null when the clipboard holds none of these.
            string sig = files != null ? "f:" + string.Join("|", files.ToArray()) : text != null ? "t:" + Hash(Encoding.UTF8.GetBytes(text)) : png != null ? "i:" + Hash(png) : null;
            // A match with the last sent or applied signature is our own apply echoing back or a
            // repeat, and is not sent.
            if (sig == null || sig == lastSig) return;
            lastSig = sig;
            new Thread(delegate()
            {
                try
                {
                    // Keeps two batches from interleaving their messages on the channels.
                    lock (sendLock)
                    {
                        if (files != null) SendFiles(files);
                        else if (text != null) SendAll(Msg.ClipText, Encoding.UTF8.GetBytes(text));
                        else SendAll(Msg.ClipImage, png);
                    }
                }
                catch (Exception ex) { log("Clipboard not sent: " + ex.Message); }
            }) { IsBackground = true, Name = "EdgeLink clipboard send" }.Start();
        }

        private void SendAll(byte type, byte[] payload)
        {
            var list = GetChannels != null ? GetChannels() : new List<SecureChannel>();
            foreach (SecureChannel ch in list)
            {
                // A failing channel doesn't stop the others getting the message.
                try { ch.Send(type, payload, 0, payload.Length); } catch { }
            }
        }

        private void SendFiles(List<string> paths)
        {
            // Each entry: full path on this PC, and the relative path the other side recreates.
            var entries = new List<KeyValuePair<string, string>>();
            long total = 0;
            foreach (string p in paths)
            {
                // Trimming first makes "C:\Docs\" give "Docs" rather than an empty name.
                string name = Path.GetFileName(p.TrimEnd('\\', '/'));
                if (Directory.Exists(p))
                {
                    entries.Add(new KeyValuePair<string, string>(p, name));
                    foreach (string sub in Directory.GetFileSystemEntries(p, "*", SearchOption.AllDirectories))
                        entries.Add(new KeyValuePair<string, string>(sub, name + "/" + sub.Substring(p.Length).TrimStart('\\', '/').Replace('\\', '/')));
                }
                else if (File.Exists(p)) entries.Add(new KeyValuePair<string, string>(p, name));
            }
            foreach (var e in entries) if (File.Exists(e.Key)) total += new FileInfo(e.Key).Length;
            // The limit applies to the sum of all files, not to each; over it, nothing at all is
            // sent.
            if (total > (long)cfg.MaxFileMB * 1024 * 1024)
            {
                log("Files not sent: " + (total / (1024 * 1024)) + " MB is over the " + cfg.MaxFileMB + " MB limit (Settings → Largest file to send)");
                return;
            }
            // The total goes first, as 8 bytes in this machine's byte order, so the receiver can
            // apply its own limit.
            SendAll(Msg.FilesBegin, BitConverter.GetBytes(total));
            byte[] buf = new byte[Chunk];
            foreach (var e in entries)
            {
                bool dir = Directory.Exists(e.Key);
                byte[] rel = Encoding.UTF8.GetBytes(e.Value);
                // Header: 8-byte length (0 for folders), a flag byte (1 for a folder), then the
                // UTF-8 relative path.
                byte[] head = new byte[9 + rel.Length];
                Buffer.BlockCopy(BitConverter.GetBytes(dir ? 0L : new FileInfo(e.Key).Length), 0, head, 0, 8);
                head[8] = (byte)(dir ? 1 : 0);
                Buffer.BlockCopy(rel, 0, head, 9, rel.Length);
                SendAll(Msg.FileHeader, head);
                if (dir) continue;
                using (var fs = File.OpenRead(e.Key))
                {
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Copied because buf is overwritten by the next read.
                        byte[] part = new byte[n];
                        Buffer.BlockCopy(buf, 0, part, 0, n);
                        SendAll(Msg.FileData, part);
                    }
                }
            }
            SendAll(Msg.FilesEnd, new byte[0]);
            log("Sent " + paths.Count + " item(s) from the clipboard");
        }

        // A clipboard message from another PC (data channel thread).
        public void HandleMessage(byte type, byte[] payload)
        {
            if (!cfg.SyncClipboard || disposed) return;
            try
            {
                switch (type)
                {
                    case Msg.ClipText:
                    {
                        string text = Encoding.UTF8.GetString(payload);
                        // Set before applying, so the clipboard change the apply causes matches
                        // and isn't sent back.
                        lastSig = "t:" + Hash(payload);
                        OnSta(delegate { Clipboard.SetText(text); });
                        break;
                    }
                    case Msg.ClipImage:
                    {
                        using (var ms = new MemoryStream(payload))
                        using (var img = new Bitmap(ms))
                        {
                            // Signed as this PC will read it back, re-encoded.
                            lastSig = "i:" + Hash(Png(img));
                            OnSta(delegate { Clipboard.SetImage(new Bitmap(img)); });
                        }
                        break;
                    }
                    case Msg.FilesBegin:
                    {
                        // A new batch closes any file an unfinished one left open.
                        CloseFile();
                        long total = BitConverter.ToInt64(payload, 0);
                        recvTop.Clear();
                        // A skipped batch ignores every header and data message until the next
                        // FilesBegin.
                        recvSkip = total > (long)cfg.MaxFileMB * 1024 * 1024;
                        if (recvSkip) { log("Files skipped: " + (total / (1024 * 1024)) + " MB is over the " + cfg.MaxFileMB + " MB limit"); break; }
                        // Each batch gets its own time-stamped folder under ReceiveRoot, so names
                        // never collide across batches.
                        recvDir = Path.Combine(ReceiveRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
                        Directory.CreateDirectory(recvDir);
                        break;
                    }
                    case Msg.FileHeader:
                    {
                        CloseFile();
                        if (recvSkip || recvDir == null) break;
                        bool dir = payload[8] == 1;
                        string rel = Encoding.UTF8.GetString(payload, 9, payload.Length - 9);
                        string full = Path.GetFullPath(Path.Combine(recvDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                        // Nothing may land outside the batch's own folder.
                        if (!full.StartsWith(recvDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("bad file name");
                        // Only top-level items (no slash) go on the clipboard; their contents come
                        // along inside them.
                        if (rel.IndexOf('/') < 0) recvTop.Add(full);
                        if (dir) Directory.CreateDirectory(full);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(full)); recvFile = File.Create(full); }
                        break;
                    }
                    case Msg.FileData:
                        // Appends to the file from the latest header; data for a folder or a
                        // skipped batch is dropped.
                        if (recvFile != null) recvFile.Write(payload, 0, payload.Length);
                        break;
                    case Msg.FilesEnd:
                    {
                        CloseFile();
                        if (recvSkip || recvDir == null || recvTop.Count == 0) break;
                        var list = new StringCollection();
                        foreach (string f in recvTop) list.Add(f);
                        lastSig = "f:" + string.Join("|", recvTop.ToArray());
                        OnSta(delegate { Clipboard.SetFileDropList(list); });
                        log("Received " + recvTop.Count + " item(s) - paste them anywhere");
                        // Cleared so that stray headers after the end are ignored until the next
                        // FilesBegin.
                        recvDir = null;
                        break;
                    }
                }
            }
            catch (Exception ex) { CloseFile(); recvDir = null; log("Clipboard not applied: " + ex.Message); }
        }

        private void CloseFile()
        {
            if (recvFile != null) { try { recvFile.Dispose(); } catch { } recvFile = null; }
        }

        public void Dispose() { disposed = true; CloseFile(); }

        // The clipboard needs a single-threaded apartment.
        private static void OnSta(ThreadStart a)
        {
            var t = new Thread(delegate() { try { a(); } catch { } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Joined, so callers see what the delegate read or set before going on.
            t.Join();
        }

        private static byte[] Png(Image img)
        {
            using (var ms = new MemoryStream()) { img.Save(ms, ImageFormat.Png); return ms.ToArray(); }
        }

        private static string Hash(byte[] b)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(b));
        }
    }
}
