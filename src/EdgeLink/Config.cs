/*
 * Holds this PC's settings and the layout grid of machines. It reads and writes them as key=value
 * lines in settings.ini and registers or removes the start-at-logon entry. Load starts from the
 * field defaults, feeds each parsed line through Apply, then clamps ranges and fills in a missing
 * device id; Save writes every field back in the same formats. Inside these methods, slotLock
 * guards the remote-machine list and this PC's cell (MainCol, MainRow); EnsureSlot, MoveCell,
 * Forget and ResetLayout change them, and SlotsSnapshot, TryGetCell and WhoIsAt read them. The
 * passphrase goes through Protect on the way to disk and Unprotect on the way back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EdgeLink
{
    // Machine-local settings, saved as key=value lines in the user's AppData.
    // The shared key is stored with DPAPI (CurrentUser), so copying the
    // folder to another machine or user account keeps the passphrase away
    // from plain sight.
    internal sealed class Config
    {
        /// <summary>
        /// A 5 by 3 grid gives 15 cells; one is this PC, so at most 14 remote machines can get a
        /// place.
        /// </summary>
        public const int GridCols = 5;
        public const int GridRows = 3;

        // First run: the passphrase is random, so a new install doesn't come up
        // under a fixed default that's valid everywhere.
        public static string NewKey() {
            // Each of the 16 random bytes picks one of the 31 symbols by remainder, and a dash
            // goes before every fourth symbol after the first. The result is four groups of four,
            // 19 characters in all.
            byte[] b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            const string alpha = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
            var sb = new StringBuilder();
            for (int i = 0; i < b.Length; i++) { if (i > 0 && i % 4 == 0) sb.Append('-'); sb.Append(alpha[b[i] % alpha.Length]); }
            return sb.ToString();
        }

        // Where settings.ini is kept. Defaults to the user's roaming
        // AppData\EdgeLink unless DirOverride is set.
        public static string DirOverride;
        /// <summary>
        /// A non-null DirOverride wins outright. The path is rebuilt on each read and FilePath
        /// derives from it, so setting the override before Load or Save redirects both.
        /// </summary>
        public static string Dir {
            get {
                if (DirOverride != null) return DirOverride;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EdgeLink");
            }
        }
        private static string FilePath { get { return Path.Combine(Dir, "settings.ini"); } }

        public Role Role;
        public int Port = 24800;
        public string Passphrase = "";
        public string ServerAddress = "";
        public bool SyncClipboard = true;
        public int MaxFileMB = 256;           // largest single file (or total batch)
        public bool ScrollLockHotkey = true;
        public bool StartWithWindows = false;
        public bool AutoConnect;
        public bool StartMinimized = false;
        public bool AllowScreenView = true;
        public string LicenseServer = "";

        public string DeviceId = "";      // stable identifier for this PC
        public string DeviceName = Environment.MachineName;
        /// <summary>
        /// The defaults 2,1 put this PC in the middle cell of the 5 by 3 grid; Load and ResetLayout
        /// fall back to the same values.
        /// </summary>
        public int MainCol = 2;     // this PC's cell in the editor
        public int MainRow = 1;
        /// <summary>
        /// Holds remote machines only; this PC is never stored here and is placed by MainCol and
        /// MainRow instead. Read or change it only while holding slotLock.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>();
        private readonly object slotLock = new object();

        // Thread-safe snapshot of remote machines (the UI edits, input threads read).
        public List<Slot> SlotsSnapshot()
        {
            lock (slotLock)
            {
                // Each Slot is copied into a new object, so callers can iterate and change the
                // result without the lock and without touching the shared entries.
                var copy = new List<Slot>();
                foreach (Slot s in slots) copy.Add(new Slot { Id = s.Id, Name = s.Name, Col = s.Col, Row = s.Row });
                return copy;
            }
        }

        // Cell of a known remote machine (by device id). Returns false if unknown.
        public bool TryGetCell(string id, out int col, out int row)
        {
            lock (slotLock)
            {
                foreach (Slot s in slots) if (s.Id == id) { col = s.Col; row = s.Row; return true; }
            }
            // The out values must be assigned on every path, so the not-found case sets them to 0;
            // callers must check the return value rather than the cell.
            col = row = 0; return false;
        }

        // Who occupies a relative cell, or null if empty. id "" means this PC.
        public string WhoIsAt(int col, int row)
        {
            lock (slotLock)
            {
                // This PC's cell is checked first, under the lock, because MoveCell can change
                // MainCol and MainRow at the same time.
                if (col == MainCol && row == MainRow) return "";
                foreach (Slot s in slots) if (s.Col == col && s.Row == row) return s.Id;
            }
            return null;
        }

        // Make sure a machine has a cell (adjacent, random). False when full.
        public bool EnsureSlot(string id, string name)
        {
            lock (slotLock)
            {
                // A known id keeps its cell and only has its name refreshed, and the method
                // returns false. Full grids also return false, so false does not mean the machine
                // has no cell.
                foreach (Slot s in slots)
                    if (s.Id == id) { if (s.Name != name) s.Name = name; return false; }
                int bestC = -1, bestR = -1, best = int.MaxValue;
                for (int r = 0; r < GridRows; r++)
                    for (int c = 0; c < GridCols; c++)
                        if (!OccupiedLocked(c, r))
                        {
                            // The score favours the nearest free cell, counting a column step as 2
                            // and a row step as 3, with 100 off for the four neighbours and 1 off
                            // for cells to the right on the same row. With this PC at 2,1: cell
                            // 3,1 scores 2-100-1 = -99 and 1,1 scores -98. Cells 2,0 and 2,2 both
                            // score -97; the scan reaches 2,0 first and a tie doesn't replace it.
                            // Then 4,1 scores 3, 0,1 scores 4 and diagonals like 1,0 score 5.
                            int d = Math.Abs(c - MainCol) * 2 + Math.Abs(r - MainRow) * 3;
                            if (Math.Abs(c - MainCol) + Math.Abs(r - MainRow) == 1) d -= 100;  // adjacent
                            if (c > MainCol && r == MainRow) d -= 1;                            // straight right
                            if (d < best) { best = d; bestC = c; bestR = r; }
                        }
                // bestC stays -1 only when every cell, this PC's included, is occupied.
                if (bestC < 0) return false;
                slots.Add(new Slot { Id = id, Name = name, Col = bestC, Row = bestR });
                return true;
            }
        }

        /// <summary>
        /// Counts this PC's cell as taken; callers must already hold slotLock.
        /// </summary>
        private bool OccupiedLocked(int c, int r) {
            if (c == MainCol && r == MainRow) return true;
            foreach (Slot s in slots) if (s.Col == c && s.Row == r) return true;
            return false;
        }

        // Move whatever sits in "from" (a machine or this PC) to cell "to".
        public void MoveCell(int fromCol, int fromRow, int toCol, int toRow)
        {
            // Only the target is range-checked. The move is a swap: whatever sat at the target
            // lands on the source cell.
            if (toCol < 0 || toCol >= Config.GridCols || toRow < 0 || toRow >= Config.GridRows) return;
            if (fromCol == toCol && fromRow == toRow) return;
            lock (slotLock)
            {
                Slot fromSlot = null, toSlot = null;
                bool fromMe = fromCol == MainCol && fromRow == MainRow;
                bool toMe = toCol == MainCol && toRow == MainRow;
                // Both ends are found before anything moves; moving the source first could make it
                // match the target test and be swapped back.
                foreach (Slot s in slots) { if (s.Col == fromCol && s.Row == fromRow) fromSlot = s; if (s.Col == toCol && s.Row == toRow) toSlot = s; }
                // "fromSlot"/"toSlot" point at remote machines; this PC has no slot object.
                if (fromMe) { MainCol = toCol; MainRow = toRow; }
                else if (fromSlot != null) { fromSlot.Col = toCol; fromSlot.Row = toRow; }
                // Example: with this PC at 2,1 and machine X at 3,1, moving 2,1 to 3,1 first sets
                // this PC to 3,1 through fromMe. It then sends X to 2,1 through toSlot. Moving
                // onto an empty cell leaves toSlot null, so only the source moves.
                if (toMe) { MainCol = fromCol; MainRow = fromRow; }
                else if (toSlot != null) { toSlot.Col = fromCol; toSlot.Row = fromRow; }
            }
        }

        /// <summary>
        /// Removes every slot with this id; the freed cell becomes available to the next
        /// EnsureSlot.
        /// </summary>
        public void Forget(string id) { lock (slotLock) { slots.RemoveAll(delegate(Slot s) { return s.Id == id; }); } }

        // Back to the default layout (this PC center, others where they fit).
        public void ResetLayout()
        {
            lock (slotLock)
            {
                // This PC returns to the centre first. Then the old machines are placed again in
                // their previous list order, so earlier entries get the better-scoring cells.
                MainCol = 2; MainRow = 1;
                List<Slot> all = new List<Slot>(slots);
                slots.Clear();
                foreach (Slot s in all) EnsureSlotNoLock(s.Id, s.Name);
            }
        }

        // Same placement as EnsureSlot; the caller holds slotLock.
        private void EnsureSlotNoLock(string id, string name)
        {
            // Unlike EnsureSlot, this does no known-id check, because the list was just cleared,
            // and returns nothing. A machine that finds no free cell is left out of the list.
            int bestC = -1, bestR = -1, best = int.MaxValue;
            for (int r = 0; r < Config.GridRows; r++)
                for (int c = 0; c < Config.GridCols; c++)
                    if (!OccupiedLocked(c, r))
                    {
                        int d = Math.Abs(c - MainCol) * 2 + Math.Abs(r - MainRow) * 3;
                        if (Math.Abs(c - MainCol) + Math.Abs(r - MainRow) == 1) d -= 100;
                        if (c > MainCol && r == MainRow) d -= 1;
                        if (d < best) { best = d; bestC = c; bestR = r; }
                    }
            if (bestC >= 0) slots.Add(new Slot { Id = id, Name = name, Col = bestC, Row = bestR });
        }

        /// <summary>
        /// Starts from field defaults, so a missing or unreadable file yields a default Config; the
        /// outer catch covers errors in reading the file.
        /// </summary>
        public static Config Load()
        {
            Config cfg = new Config();
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string raw in File.ReadAllLines(FilePath))
                    {
                        // The split is at the first '=', so a value may itself contain '=', as
                        // base64 padding in Key can. Lines with no '=', or that start with one,
                        // are skipped.
                        int eq = raw.IndexOf('=');
                        if (eq <= 0) continue;
                        string key = raw.Substring(0, eq).Trim();
                        string val = raw.Substring(eq + 1).Trim();
                        // Each line is applied on its own, so a bad number or role name loses only
                        // that line.
                        try { cfg.Apply(key, val); }
                        catch { }
                        // bad values just keep the defaults
                    }
                }
            }
            catch { }
            // Out-of-range values are reset after parsing: port 80 becomes 24800, MaxFileMB 0
            // becomes 1 and 9000 becomes 4096, and a Main cell outside the grid returns to 2,1.
            if (cfg.Port < 1024 || cfg.Port > 65534) cfg.Port = 24800;
            if (cfg.MaxFileMB < 1) cfg.MaxFileMB = 1;
            if (cfg.MaxFileMB > 4096) cfg.MaxFileMB = 4096;
            if (cfg.MainCol < 0 || cfg.MainCol >= GridCols) cfg.MainCol = 2;
            if (cfg.MainRow < 0 || cfg.MainRow >= GridRows) cfg.MainRow = 1;
            // A new device id exists only in memory until Save runs.
            if (string.IsNullOrEmpty(cfg.DeviceId)) cfg.DeviceId = Guid.NewGuid().ToString("N");
            if (string.IsNullOrEmpty(cfg.DeviceName)) cfg.DeviceName = Environment.MachineName;
            return cfg;
        }

        /// <summary>
        /// Unknown keys fall through the switch unchanged. Booleans are true only for the exact
        /// text "1". Parse errors throw to Load's per-line catch.
        /// </summary>
        private void Apply(string k, string v)
        {
            switch (k)
            {
                case "Role": Role = (Role)Enum.Parse(typeof(Role), v); break;
                case "Port": Port = int.Parse(v, CultureInfo.InvariantCulture); break;
                case "Key": Passphrase = Unprotect(v); break;
                case "ServerAddress": ServerAddress = v; break;
                case "SyncClipboard": SyncClipboard = (v == "1"); break;
                case "MaxFileMB": MaxFileMB = int.Parse(v, CultureInfo.InvariantCulture); break;
                case "ScrollLockHotkey": ScrollLockHotkey = (v == "1"); break;
                case "StartWithWindows": StartWithWindows = (v == "1"); break;
                case "AutoConnect": AutoConnect = (v == "1"); break;
                case "StartMinimized": StartMinimized = (v == "1"); break;
                case "AllowScreenView": AllowScreenView = (v == "1"); break;
                case "LicenseServer": LicenseServer = v; break;
                case "DeviceId": DeviceId = v; break;
                case "DeviceName": DeviceName = v; break;
                // Main is "col,row", for example "2,1"; a value without a comma throws on p[1],
                // and Load skips the line.
                case "Main": { string[] p = v.Split(','); MainCol = int.Parse(p[0], CultureInfo.InvariantCulture); MainRow = int.Parse(p[1], CultureInfo.InvariantCulture); break; }
                case "Slot":
                {
                    // Slot is id|name|col|row; a line with any other field count adds nothing.
                    string[] p = v.Split('|');
                    if (p.Length == 4) slots.Add(new Slot { Id = p[0], Name = p[1], Col = int.Parse(p[2], CultureInfo.InvariantCulture), Row = int.Parse(p[3], CultureInfo.InvariantCulture) });
                    break;
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file in the same keys and formats Apply reads, and swallows any error
        /// without reporting it.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Role=" + Role);
                sb.AppendLine("Port=" + Port.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("Key=" + Protect(Passphrase));
                sb.AppendLine("ServerAddress=" + ServerAddress);
                sb.AppendLine("SyncClipboard=" + (SyncClipboard ? "1" : "0"));
                sb.AppendLine("MaxFileMB=" + MaxFileMB.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("ScrollLockHotkey=" + (ScrollLockHotkey ? "1" : "0"));
                sb.AppendLine("StartWithWindows=" + (StartWithWindows ? "1" : "0"));
                sb.AppendLine("AutoConnect=" + (AutoConnect ? "1" : "0"));
                sb.AppendLine("StartMinimized=" + (StartMinimized ? "1" : "0"));
                sb.AppendLine("AllowScreenView=" + (AllowScreenView ? "1" : "0"));
                sb.AppendLine("LicenseServer=" + LicenseServer);
                sb.AppendLine("DeviceId=" + DeviceId);
                sb.AppendLine("DeviceName=" + DeviceName);
                lock (slotLock)
                {
                    // Main and the slots are written under one lock, so the saved layout is taken
                    // at a single moment.
                    sb.AppendLine("Main=" + MainCol + "," + MainRow);
                    // Pipes in names become '_' so Apply's four-field split still works; ids are
                    // written as they are.
                    foreach (Slot s in slots)
                        // ids and names stored in the clear — no secrets involved
                        sb.AppendLine("Slot=" + s.Id + "|" + s.Name.Replace('|', '_') + "|" + s.Col + "|" + s.Row);
                }
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// DPAPI with CurrentUser scope ties the ciphertext to this Windows user. An empty
        /// passphrase, or any failure here, saves an empty Key.
        /// </summary>
        private static string Protect(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(cipher);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Decrypting under another user or machine fails into the catch, so Passphrase loads as ""
        /// there.
        /// </summary>
        private static string Unprotect(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return ""; }
        }

        /// <summary>
        /// With admin mode installed, the Autostart scheduled task is enabled or disabled instead
        /// of the Run key, and only when this process is elevated; otherwise nothing changes.
        /// Without admin mode, a per-user Run value starts the executable with --tray, its path
        /// quoted so spaces survive. DeleteValue with false doesn't throw when the value is absent.
        /// </summary>
        public void ApplyAutoStart()
        {
            try
            {
                if (Elevation.AdminModeInstalled)
                {
                    if (Elevation.IsAdmin) Elevation.SetAutostartTask(StartWithWindows);
                    return;
                }
                const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (rk == null) return;
                    if (StartWithWindows)
                        rk.SetValue("EdgeLink", "\"" + Application.ExecutablePath + "\" --tray");
                    else
                        rk.DeleteValue("EdgeLink", false);
                }
            }
            catch { }
        }
    }
}
