/*
 * Runs the whole desktop app from one window, built in code: a sidebar with navigation, a Start
 * button, five stacked pages and a full-window sign-in gate. The constructor builds the controls
 * and then fills them from the saved config while the `loading` flag is set, so change handlers
 * don't write those values back. Start/Stop creates either a ServerHost or a ClientHost, plus a
 * ClipboardSync, according to the chosen role. Their events, and license pushes from Licensing,
 * arrive off the UI thread and reach the controls only through BeginUi. Any move of the license to
 * an unusable state stops sharing and brings back the gate. Closing the window only hides it to
 * the tray unless `exiting` is set.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EdgeLink
{
    // The whole app in one window: a sidebar with navigation and one page per section.
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor; every settings handler writes its field here and saves
        /// straight away, so the file on disk follows each edit.
        /// </summary>
        private readonly Config cfg;
        /// <summary>
        /// Set in StartSharing and cleared in StopSharing; only the host matching cfg.Role is
        /// created, so during a run one of server and client stays null.
        /// </summary>
        private ServerHost server;
        private ClientHost client;
        /// <summary>
        /// Created with whichever host is started, and read by WndProc to forward local clipboard
        /// changes; null when not sharing.
        /// </summary>
        private ClipboardSync clip;
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// A Windows Forms timer, so its Tick runs on the UI thread and may touch controls
        /// directly.
        /// </summary>
        private readonly Timer ticker = new Timer();
        private readonly bool startInTray;
        /// <summary>
        /// Tells OnFormClosing that this close is a real exit (tray Exit, restart as admin) rather
        /// than the user closing the window, which only hides it.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// True only between a successful StartSharing and the next StopSharing; many handlers
        /// refuse role, key or address changes while it is set.
        /// </summary>
        private bool running;
        private bool balloonShown;
        /// <summary>
        /// Makes the start-up work in SetVisibleCore run just on the first visibility change.
        /// </summary>
        private bool shownOnce;
        /// <summary>
        /// Set while code fills controls from cfg, so TextChanged and CheckedChanged handlers skip
        /// saving the values they were just given.
        /// </summary>
        private bool loading;

        /// <summary>
        /// Client-side connection state, written from ClientHost callbacks and read by
        /// RefreshDevices and RefreshStatus on the UI thread.
        /// </summary>
        private bool clientConnected, clientActive;
        private bool clientViewing;
        private string clientPeerName = "";
        /// <summary>
        /// Name of the peer the router is currently sending input to on the main PC; empty when
        /// input stays local.
        /// </summary>
        private string activeName = "";
        /// <summary>
        /// One viewer window per peer Id, so "View screen" on the same PC twice brings the existing
        /// window forward instead of opening a second.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, ViewerForm> viewers =
            new System.Collections.Generic.Dictionary<string, ViewerForm>();

        private NavItem[] navs;
        private Panel[] pages;
        /// <summary>
        /// Index into pages and navs of the visible page; ApplyRoleUi reads it to leave the Screens
        /// page when the role becomes Client.
        /// </summary>
        private int currentPage;
        private StatusView status;
        private Btn btnStart;
        private Icon appIcon;

        private Txt homeSub, keyTitle, keyDesc, addrInfo, addrLabel, addrHint, devTitle, devCount;
        private Choice chMain, chClient;
        private Field fKey, fAddr;
        private Btn btnCopy, btnNew;
        private DeviceList devList;
        private LayoutCanvas canvas;
        private Txt screensSub;
        private TextBox txtLog;
        private Toggle tClip, tView, tHotkey, tWin, tTray, tAuto;

        private Txt licBadge;
        private Txt accTitle, accDesc, accMsg, accBig, accUnit, accDetail, accEmail, accPlan, srvNote;
        private Field fAccEmail, fAccPass, fServer;
        private LicBar licBar;

        private Field gEmail, gPass, gServer;
        private Txt gTitle, gSub, gServerLabel;
        private Btn gSignIn, gCreate, gCheck;
        private LinkTxt gShow, gForgot, gAdv;
        private Banner gBanner;

        public MainForm(bool startInTray)
        {
            this.startInTray = startInTray;
            // Licensing is static, so it receives this PC's identity and server setting before any
            // license call below is made.
            cfg = Config.Load();
            // A first run gets a generated pairing key in memory; it reaches disk with the next
            // cfg.Save, for example the one in StartSharing.
            if (string.IsNullOrEmpty(cfg.Passphrase)) cfg.Passphrase = Config.NewKey();
            Licensing.DeviceId = cfg.DeviceId;
            Licensing.DeviceName = cfg.DeviceName;
            Licensing.ServerSetting = cfg.LicenseServer;

            // BuildUi must come first because LoadToUi writes into the controls it creates.
            BuildUi();
            loading = true;
            LoadToUi();
            loading = false;

            // The executable's own icon is preferred; if it can't be read, a drawn logo is used
            // for both the window and the tray.
            try { appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
            if (appIcon == null) appIcon = LogoPainter.ToIcon(32);
            Icon = appIcon;
            SetupTray();

            // Asks Windows for 1 ms timer resolution for the life of the form; OnFormClosing
            // releases it with the matching timeEndPeriod(1).
            Native.timeBeginPeriod(1);
            // When the display setup changes on a client, the new screen size is sent so the main
            // PC's layout matches.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += delegate { if (client != null) client.ReportScreenSize(); };
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
            // The cursor thread is started once and lives for the whole process; Start/Stop only
            // change the state it applies.
            StartCursorWorker();

            ticker.Interval = 1000;
            // Repaints lists and status once a second, but only while sharing and only if the
            // window is on screen.
            ticker.Tick += delegate { if (running && Visible) RefreshAll(); };
            ticker.Start();

            // Every 10 minutes; BackgroundLicenseCheck itself decides whether that tick contacts
            // the server or only re-evaluates the local license.
            licenseTimer.Interval = 10 * 60 * 1000;
            licenseTimer.Tick += delegate { BackgroundLicenseCheck(false); };
            licenseTimer.Start();

            RefreshAccount();
            // Seeds the previous state before expiryTimer starts, so its first tick compares
            // against the real starting value instead of a default false.
            licWasUsable = Licensing.Current(DateTime.UtcNow).Usable;

            expiryTimer.Interval = 1000;
            // Edge detection each second: only a change from usable to unusable raises the
            // "expired" path, and it does so once because licWasUsable is cleared at the same
            // time.
            expiryTimer.Tick += delegate
            {
                LicenseInfo now = Licensing.Current(DateTime.UtcNow);
                if (licWasUsable && !now.Usable)
                {
                    licWasUsable = false;
                    OnLicenseChanged(now, "expired");   // the trial or license just ended
                }
                else
                {
                    // Any other tick just tracks the current state, so a license that becomes
                    // usable again re-arms the expiry detection.
                    licWasUsable = now.Usable;
                    // Live countdown during the last day.
                    if (now.Usable && now.ValidUntil.HasValue &&
                        (now.ValidUntil.Value - DateTime.UtcNow).TotalDays < 1 && Visible)
                        RefreshAccount();
                }
            };
            expiryTimer.Start();
            // Server pushes raise LicenseChanged on Licensing's own thread, which is why
            // OnLicenseChanged marshals everything through BeginUi.
            Licensing.LicenseChanged += OnLicenseChanged;
            Licensing.StartWatching();
        }

        // ----- instant license sync (server push + our own expiry clock) --------

        private void OnLicenseChanged(LicenseInfo li, string reason)
        {
            // Everything runs on the UI thread because it touches controls and may call
            // StopSharing.
            BeginUi(delegate
            {
                string message;
                // The reason string chooses the message; any other reason describes the new
                // license, e.g. a lifetime license gives "Your license was updated: lifetime." and
                // an unusable one shows li.Message.
                switch (reason)
                {
                    case "revoked":   message = "Your license was disabled."; break;
                    case "expired":   message = "Your trial or license has ended."; break;
                    case "signedout": message = "This PC was removed from your account, so it was signed out."; break;
                    default: message = li.Usable
                        ? "Your license was updated" + (li.Lifetime ? ": lifetime." :
                            li.ValidUntil.HasValue ? ": valid until " + li.ValidUntil.Value.ToLocalTime().ToString("d MMM yyyy") + "." : ".")
                        : li.Message; break;
                }
                Log("Live sync: " + message);

                // Stopping before RefreshAccount means the gate and the Start button are evaluated
                // against a stopped state.
                if (!li.Usable && running) StopSharing();   // the safety net: it really stops sharing now

                RefreshAccount();   // also re-evaluates the gate / Start button

                if (!li.Usable) SetAccMsg(message, true);
                // When the window is hidden in the tray, a balloon is the only way the user sees
                // the change; the icon is a warning for unusable licenses.
                if (!Visible) tray.ShowBalloonTip(5000, "EdgeLink", message,
                    li.Usable ? ToolTipIcon.Info : ToolTipIcon.Warning);
            });
        }

        // ----- window layout ------------------------------------------------------

        private void BuildUi()
        {
            Text = "EdgeLink";
            // Every coordinate below is written for the 980×660 design size; the whole tree is
            // handed to Dpi.ScaleTree once it is built.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            DoubleBuffered = true;

            Panel side = new Panel();
            side.BackColor = Theme.Sidebar;
            side.SetBounds(0, 0, 232, 660);
            Controls.Add(side);

            LogoBox logo = new LogoBox();
            logo.SetBounds(22, 24, 44, 44);
            side.Controls.Add(logo);
            Build.Label(side, "EdgeLink", 15f, true, Theme.Text, 76, 22, 140, 26);
            Build.Label(side, "One keyboard, every PC", 8.5f, false, Theme.Muted, 77, 48, 150, 18);

            navs = new NavItem[5];
            string[] names = { "Home", "Screens", "Activity", "Account", "Settings" };
            string[] glyphs = { Theme.GHome, Theme.GMonitor, Theme.GActivity, Theme.GAccount, Theme.GSettings };
            // Builds the five navigation items in the same order as the pages array, so nav index
            // i opens page i.
            for (int i = 0; i < 5; i++)
            {
                NavItem n = new NavItem();
                n.Text = names[i];
                n.Glyph = glyphs[i];
                n.SetBounds(16, 100 + i * 48, 200, 44);
                // The for-loop variable is one shared variable for all iterations, so each click
                // handler captures its own copy; without it every item would open page 5 and fail
                // on the array.
                int idx = i;
                n.Click += delegate { ShowPage(idx); };
                side.Controls.Add(n);
                navs[i] = n;
            }

            // The badge above the status view shows the short license summary chosen in
            // RefreshAccount.
            licBadge = Build.Label(side, "", 8.5f, true, Theme.Muted, 22, 478, 196, 18);

            status = new StatusView();
            status.SetBounds(20, 506, 200, 52);
            side.Controls.Add(status);

            btnStart = new Btn();
            btnStart.Kind = BtnKind.Primary;
            btnStart.Text = "Start sharing";
            btnStart.Glyph = Theme.GPlay;
            btnStart.SetBounds(16, 570, 200, 50);
            // One button both starts and stops, deciding by `running` at click time.
            btnStart.Click += delegate { if (running) StopSharing(); else StartSharing(); };
            side.Controls.Add(btnStart);

            // All five pages share the same bounds on the right; ShowPage makes exactly one
            // visible. Index 1 is Screens and 3 is Account, which other code opens by number.
            pages = new Panel[5];
            for (int i = 0; i < 5; i++)
            {
                Panel page = new Panel();
                page.BackColor = Theme.Bg;
                page.SetBounds(232, 0, 748, 660);
                Controls.Add(page);
                pages[i] = page;
            }
            BuildHome(pages[0]);
            BuildScreens(pages[1]);
            BuildActivity(pages[2]);
            BuildAccount(pages[3]);
            BuildSettings(pages[4]);
            // Built last and brought to front, so the gate covers the sidebar and every page
            // whenever UpdateGate shows it.
            BuildGate();

            ClientSize = new Size(Dpi.S(980), Dpi.S(660));
            Dpi.ScaleTree(this);
            // Starts on Home, and also runs RefreshAll once so the status and lists have text
            // before the first tick.
            ShowPage(0);
        }

        private void BuildHome(Panel p)
        {
            Build.Label(p, "Home", 20f, true, Theme.Text, 28, 20, 400, 36);
            homeSub = Build.Label(p, "", 10f, false, Theme.Muted, 28, 56, 690, 22);

            chMain = new Choice();
            chMain.Glyph = Theme.GMonitor;
            chMain.Title = "Main PC";
            chMain.Desc = "I use this PC's mouse and keyboard";
            chMain.SetBounds(28, 90, 340, 70);
            // Role changes go through SetRole, which ignores clicks while sharing or on the
            // already selected role.
            chMain.Click += delegate { SetRole(Role.Server); };
            p.Controls.Add(chMain);

            chClient = new Choice();
            chClient.Glyph = Theme.GLaptop;
            chClient.Title = "Client PC";
            chClient.Desc = "This PC is controlled by the main PC";
            chClient.SetBounds(380, 90, 340, 70);
            chClient.Click += delegate { SetRole(Role.Client); };
            p.Controls.Add(chClient);

            Card keyCard = new Card();
            keyCard.SetBounds(28, 176, 692, 200);
            p.Controls.Add(keyCard);

            keyTitle = Build.Label(keyCard, "Pairing key", 11f, true, Theme.Text, 22, 14, 400, 22);
            keyDesc = Build.Label(keyCard, "", 9f, false, Theme.Muted, 22, 36, 640, 20);

            fKey = new Field();
            fKey.Mono = true;
            fKey.SetBounds(22, 66, 330, 40);
            fKey.Box.TextChanged += delegate
            {
                // Saves on every keystroke, trimmed; when `loading` is set (LoadToUi) the
                // assignment is not written back.
                if (!loading) { cfg.Passphrase = fKey.Box.Text.Trim(); cfg.Save(); }
            };
            keyCard.Controls.Add(fKey);

            btnCopy = new Btn();
            btnCopy.Text = "Copy";
            btnCopy.Glyph = Theme.GCopy;
            btnCopy.SetBounds(362, 66, 100, 40);
            btnCopy.Click += delegate
            {
                // Clipboard access can throw, for example when another program holds the clipboard
                // or the key box is empty; the copy is then silently skipped.
                try { Clipboard.SetText(fKey.Box.Text); Log("Pairing key copied"); }
                catch { }
            };
            keyCard.Controls.Add(btnCopy);

            btnNew = new Btn();
            btnNew.Text = "New key";
            btnNew.Glyph = Theme.GRefresh;
            btnNew.SetBounds(470, 66, 120, 40);
            // Setting Text raises TextChanged above, so a new key is saved as soon as it appears;
            // it's refused while sharing so the running link keeps its key.
            btnNew.Click += delegate { if (!running) fKey.Box.Text = Config.NewKey(); };
            keyCard.Controls.Add(btnNew);

            // addrInfo and addrLabel sit in the same spot; ApplyRoleUi shows addrInfo on the main
            // PC and the label, field and hint on a client.
            addrInfo = Build.Label(keyCard, "", 9.5f, false, Theme.Muted, 22, 124, 640, 22);
            addrLabel = Build.Label(keyCard, "Main PC address", 10f, true, Theme.Text, 22, 120, 300, 20);

            fAddr = new Field();
            fAddr.Placeholder = "automatic";
            fAddr.SetBounds(22, 146, 330, 40);
            fAddr.Box.TextChanged += delegate
            {
                // An empty address is saved as empty, which the hint describes as automatic
                // discovery.
                if (!loading) { cfg.ServerAddress = fAddr.Box.Text.Trim(); cfg.Save(); }
            };
            keyCard.Controls.Add(fAddr);

            addrHint = Build.Label(keyCard, "Leave empty and EdgeLink finds the main PC on your network by itself.", 9f, false, Theme.Muted, 362, 146, 310, 40);
            addrHint.Wrap = true;

            Card devCard = new Card();
            devCard.SetBounds(28, 392, 692, 244);
            p.Controls.Add(devCard);

            devTitle = Build.Label(devCard, "Connected devices", 11f, true, Theme.Text, 22, 14, 400, 22);
            devCount = Build.Label(devCard, "", 9.5f, false, Theme.Muted, 400, 14, 270, 22);
            devCount.Align = StringAlignment.Far;

            devList = new DeviceList();
            devList.SetBounds(16, 48, 660, 184);
            // Server rows carry their Peer in Tag; client rows have none, so their button opens
            // nothing.
            devList.ButtonClicked += delegate(DeviceRow row)
            {
                Peer pe = row.Tag as Peer;
                if (pe != null) OpenViewer(pe);
            };
            devCard.Controls.Add(devList);
        }

        private void BuildScreens(Panel p)
        {
            Build.Label(p, "Screens", 20f, true, Theme.Text, 28, 20, 400, 36);
            screensSub = Build.Label(p, "Drag your PCs to match how they sit on your desk. Push the mouse off an edge to jump to the neighbour.", 10f, false, Theme.Muted, 28, 56, 690, 22);

            Card c = new Card();
            c.SetBounds(28, 96, 692, 330);
            p.Controls.Add(c);

            // The canvas looks up live peers through this delegate, which yields null when no
            // server is running, so offline PCs can still be drawn from cfg.
            canvas = new LayoutCanvas(cfg, delegate(string id) { return server != null ? server.Find(id) : null; });
            Size size = LayoutCanvas.LogicalSize;
            // Centres the canvas in the 692×330 card; e.g. a 600×300 canvas lands at left
            // (692-600)/2 = 46 and top (330-300)/2 = 15.
            canvas.SetBounds((692 - size.Width) / 2, (330 - size.Height) / 2, size.Width, size.Height);
            canvas.Changed += delegate
            {
                // A running server is told the layout changed so its edge routing uses the new
                // positions at once.
                if (server != null) server.LayoutChanged();
                RefreshAll();
            };
            c.Controls.Add(canvas);

            Build.Label(p, "•  A green dot means the PC is connected.", 9.5f, false, Theme.Muted, 32, 440, 530, 20);
            Build.Label(p, "•  An amber outline: the PC isn't touching the others - drag it next to one.", 9.5f, false, Theme.Muted, 32, 462, 530, 20);
            Build.Label(p, "•  Right-click an offline PC to forget it.  Scroll Lock jumps to the next PC.", 9.5f, false, Theme.Muted, 32, 484, 530, 20);

            Btn reset = new Btn();
            reset.Text = "Reset layout";
            reset.Glyph = Theme.GRefresh;
            reset.SetBounds(584, 438, 136, 40);
            reset.Click += delegate
            {
                // The reset is saved and pushed to a running server, the same path as a drag on
                // the canvas.
                cfg.ResetLayout();
                cfg.Save();
                if (server != null) server.LayoutChanged();
                RefreshAll();
            };
            p.Controls.Add(reset);
        }

        private void BuildActivity(Panel p)
        {
            Build.Label(p, "Activity", 20f, true, Theme.Text, 28, 20, 400, 36);
            Build.Label(p, "What EdgeLink has been doing. Handy if something doesn't connect.", 10f, false, Theme.Muted, 28, 56, 690, 22);

            Card c = new Card();
            c.SetBounds(28, 96, 692, 540);
            p.Controls.Add(c);

            // A plain read-only TextBox holds the log; Log appends to it and trims it.
            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BorderStyle = BorderStyle.None;
            txtLog.BackColor = Theme.Card;
            txtLog.ForeColor = Theme.Text;
            txtLog.Font = new Font("Consolas", 12.666667f * Dpi.K, GraphicsUnit.Pixel);
            txtLog.SetBounds(16, 16, 660, 508);
            c.Controls.Add(txtLog);
        }

        private void BuildAccount(Panel p)
        {
            Build.Label(p, "Account", 20f, true, Theme.Text, 28, 20, 400, 36);
            Build.Label(p, "Your EdgeLink license. Sign in with the account you created on the website.", 10f, false, Theme.Muted, 28, 56, 690, 22);

            // The sign-in card and the license card share the same bounds; RefreshAccount shows
            // exactly one of them depending on whether this PC is signed in.
            cardSignIn = new Card();
            cardSignIn.SetBounds(28, 92, 692, 270);
            p.Controls.Add(cardSignIn);

            Build.Label(cardSignIn, "Sign in to start your free trial", 12f, true, Theme.Text, 22, 16, 560, 24);
            Build.Label(cardSignIn, "Your 7-day trial starts the first time you sign in on a PC. No card needed.", 9f, false, Theme.Muted, 22, 42, 650, 20);

            Build.Label(cardSignIn, "Email", 9.5f, true, Theme.Text, 22, 78, 200, 18);
            fAccEmail = new Field();
            fAccEmail.SetBounds(22, 100, 320, 40);
            cardSignIn.Controls.Add(fAccEmail);

            Build.Label(cardSignIn, "Password", 9.5f, true, Theme.Text, 358, 78, 200, 18);
            fAccPass = new Field();
            fAccPass.Box.UseSystemPasswordChar = true;
            fAccPass.SetBounds(358, 100, 312, 40);
            // Enter in the password box signs in, and suppressing the key press keeps the box from
            // acting on it as well.
            fAccPass.Box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoSignIn(); }
            };
            cardSignIn.Controls.Add(fAccPass);

            btnSignIn = new Btn();
            btnSignIn.Kind = BtnKind.Primary;
            btnSignIn.Text = "Sign in";
            btnSignIn.Glyph = Theme.GAccount;
            btnSignIn.SetBounds(22, 160, 170, 46);
            btnSignIn.Click += delegate { DoSignIn(); };
            cardSignIn.Controls.Add(btnSignIn);

            btnCreate = new Btn();
            btnCreate.Text = "Create free account";
            btnCreate.SetBounds(204, 160, 210, 46);
            btnCreate.Click += delegate { OpenSite("/signup"); };
            cardSignIn.Controls.Add(btnCreate);

            // The sign-in card's message line; SetAccMsg writes the same text to accUnit on the
            // license card so the message shows whichever card is visible.
            accMsg = Build.Label(cardSignIn, "", 9.5f, false, Theme.Muted, 22, 218, 650, 40);
            accMsg.Wrap = true; accMsg.VAlign = StringAlignment.Near;

            cardLicense = new Card();
            cardLicense.SetBounds(28, 92, 692, 270);
            p.Controls.Add(cardLicense);

            accEmail = Build.Label(cardLicense, "", 11f, true, Theme.Text, 22, 16, 440, 24);
            // The plan label is right-aligned at the card's right edge; its text and colour come
            // from the license status.
            accPlan = Build.Label(cardLicense, "", 9.5f, true, Theme.Accent2, 440, 16, 230, 24);
            accPlan.Align = StringAlignment.Far;
            accBig = Build.Label(cardLicense, "", 28f, true, Theme.Text, 22, 50, 640, 50);

            licBar = new LicBar();
            licBar.SetBounds(22, 108, 648, 10);
            cardLicense.Controls.Add(licBar);

            accDetail = Build.Label(cardLicense, "", 9.5f, false, Theme.Muted, 22, 128, 648, 40);
            accDetail.Wrap = true; accDetail.VAlign = StringAlignment.Near;

            // Opens the account page on the website, where paying happens; nothing here changes
            // the license until a check is run.
            btnManage = new Btn();
            btnManage.Kind = BtnKind.Primary;
            btnManage.Text = "Manage account / pay";
            btnManage.SetBounds(22, 178, 230, 46);
            btnManage.Click += delegate { OpenSite("/account"); };
            cardLicense.Controls.Add(btnManage);

            btnCheck = new Btn();
            btnCheck.Text = "Check license now";
            btnCheck.Glyph = Theme.GRefresh;
            btnCheck.SetBounds(264, 178, 200, 46);
            btnCheck.Click += delegate { BackgroundLicenseCheck(true); };
            cardLicense.Controls.Add(btnCheck);

            btnSignOut = new Btn();
            btnSignOut.Text = "Sign out of this PC";
            btnSignOut.SetBounds(476, 178, 194, 46);
            btnSignOut.Click += delegate { DoSignOut(); };
            cardLicense.Controls.Add(btnSignOut);

            accUnit = Build.Label(cardLicense, "", 9.5f, false, Theme.Muted, 22, 232, 648, 30);
            accUnit.Wrap = true; accUnit.VAlign = StringAlignment.Near;

            // The server card stays visible in both signed-in and signed-out states, unlike the
            // two cards above it.
            cardServer = new Card();
            cardServer.SetBounds(28, 378, 692, 150);
            p.Controls.Add(cardServer);

            Build.Label(cardServer, "Advanced: website address", 11f, true, Theme.Text, 22, 14, 400, 22);
            fServer = new Field();
            fServer.Placeholder = "https://edgelink.example";
            fServer.SetBounds(22, 48, 430, 40);
            cardServer.Controls.Add(fServer);

            btnSaveServer = new Btn();
            btnSaveServer.Text = "Save";
            btnSaveServer.SetBounds(464, 48, 100, 40);
            btnSaveServer.Click += delegate { DoSaveServer(); };
            cardServer.Controls.Add(btnSaveServer);

            srvNote = Build.Label(cardServer, "Built into the app - customers never need this. Developers can point a test build at another website (https:// for real sites; plain http:// only on your own network).", 9f, false, Theme.Muted, 22, 96, 650, 40);
            srvNote.Wrap = true; srvNote.VAlign = StringAlignment.Near;
        }

        // ----- license gate / account page ------------------------------------

        private Card cardSignIn, cardLicense, cardServer;
        /// <summary>
        /// Fields may be declared after the methods that use them; C# field order has no effect
        /// here.
        /// </summary>
        private Btn btnSignIn, btnCreate, btnManage, btnCheck, btnSignOut, btnSaveServer;
        private Panel gate;
        /// <summary>
        /// Shared by DoSignIn and BackgroundLicenseCheck, so at most one of their license threads
        /// is in flight and a second click is ignored until it finishes.
        /// </summary>
        private bool licenseBusy;
        /// <summary>
        /// While set, the gate stays hidden and the sidebar badge shows fixed demo text, whatever
        /// the real license says.
        /// </summary>
        private bool demoMode;
        /// <summary>
        /// The usable state seen on the previous expiry tick; compared each second to spot the
        /// moment a license lapses.
        /// </summary>
        private bool licWasUsable;
        private readonly Timer licenseTimer = new Timer();
        private readonly Timer expiryTimer = new Timer();

        private void BuildGate()
        {
            gate = new Panel();
            gate.BackColor = Theme.Bg;
            gate.SetBounds(0, 0, 980, 660);
            Controls.Add(gate);
            // The gate covers the whole client area, including the sidebar, so nothing behind it
            // can be clicked until UpdateGate hides it.
            gate.BringToFront();

            BrandPanel brand = new BrandPanel();
            brand.SetBounds(0, 0, 420, 660);
            gate.Controls.Add(brand);

            gTitle = Build.Label(gate, "Welcome", 22f, true, Theme.Text, 500, 70, 400, 38);
            gSub = Build.Label(gate, "", 10f, false, Theme.Muted, 500, 112, 400, 44);
            gSub.Wrap = true; gSub.VAlign = StringAlignment.Near;

            Build.Label(gate, "Email", 9.5f, true, Theme.Text, 500, 172, 200, 18);
            gEmail = new Field();
            gEmail.SetBounds(500, 194, 400, 44);
            gEmail.Placeholder = "you@example.com";
            gate.Controls.Add(gEmail);

            Build.Label(gate, "Password", 9.5f, true, Theme.Text, 500, 252, 200, 18);
            gShow = new LinkTxt();
            gShow.Text = "Show";
            gShow.Pt = 9f;
            gShow.Align = StringAlignment.Far;
            gShow.Tone = Theme.Muted;
            gShow.SetBounds(820, 252, 80, 18);
            gShow.Click += delegate
            {
                // `on` is the current masking state; unmasking sets the link to "Hide", masking
                // again sets it back to "Show".
                bool on = gPass.Box.UseSystemPasswordChar;
                gPass.Box.UseSystemPasswordChar = !on;
                gShow.Text = on ? "Hide" : "Show";
            };
            gate.Controls.Add(gShow);

            gPass = new Field();
            gPass.Box.UseSystemPasswordChar = true;
            gPass.SetBounds(500, 274, 400, 44);
            gate.Controls.Add(gPass);

            // One handler is shared by the email, password and server boxes, so Enter in any of
            // them signs in.
            KeyEventHandler enter = delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoSignIn(); }
            };
            gEmail.Box.KeyDown += enter; gPass.Box.KeyDown += enter;

            gForgot = new LinkTxt();
            gForgot.Text = "Forgot your password?";
            gForgot.Pt = 9f;
            gForgot.Tone = Theme.Muted;
            gForgot.SetBounds(500, 326, 200, 20);
            gForgot.Click += delegate { OpenSite("/forgot-password"); };
            gate.Controls.Add(gForgot);

            gSignIn = new Btn();
            gSignIn.Kind = BtnKind.Primary;
            gSignIn.Text = "Sign in";
            gSignIn.Glyph = Theme.GAccount;
            gSignIn.Pt = 10.5f;
            gSignIn.SetBounds(500, 362, 400, 52);
            gSignIn.Click += delegate { DoSignIn(); };
            gate.Controls.Add(gSignIn);

            gCreate = new Btn();
            gCreate.Text = "Create a free account";
            gCreate.SetBounds(500, 430, 400, 46);
            // A signed-in user (for example with an expired trial) is sent to the account page
            // instead of signup.
            gCreate.Click += delegate { if (Licensing.HasSignIn) OpenSite("/account"); else OpenSite("/signup"); };
            gate.Controls.Add(gCreate);

            gCheck = new Btn();
            gCheck.Text = "Check again";
            gCheck.Glyph = Theme.GRefresh;
            gCheck.SetBounds(704, 430, 196, 46);
            gCheck.Click += delegate { BackgroundLicenseCheck(true); };
            gate.Controls.Add(gCheck);

            gBanner = new Banner();
            gBanner.SetBounds(500, 494, 400, 56);
            gate.Controls.Add(gBanner);

            gAdv = new LinkTxt();
            gAdv.Text = "Advanced";
            gAdv.Pt = 8.5f;
            gAdv.Tone = Theme.Muted;
            gAdv.SetBounds(500, 572, 120, 18);
            gAdv.Click += delegate { SetAdvanced(!gServer.Visible); };
            gate.Controls.Add(gAdv);

            gServerLabel = Build.Label(gate, "Website address (leave as is unless you were told otherwise)", 8.5f, false, Theme.Muted, 500, 594, 400, 16);

            gServer = new Field();
            gServer.SetBounds(500, 614, 400, 36);
            gServer.Box.KeyDown += enter;
            gate.Controls.Add(gServer);

            gServer.Visible = false; gServerLabel.Visible = false;   // shown only via Advanced
        }

        private void SetAdvanced(bool show)
        {
            gServer.Visible = show;
            gServerLabel.Visible = show;
            gAdv.Text = show ? "Hide advanced" : "Advanced";
            // Opening the advanced field pre-fills the address currently in use, so the user edits
            // it rather than typing it from scratch.
            if (show && gServer.Box.Text.Length == 0) gServer.Box.Text = Licensing.Server;
        }

        private void UpdateGate(LicenseInfo li)
        {
            if (gate == null) return;
            // The gate appears whenever the license can't be used, unless demo mode is on.
            bool show = !demoMode && !li.Usable;
            bool wasShown = gate.Visible;
            if (show) { gate.Visible = true; gate.BringToFront(); }
            // Hiding happens only on a change from shown to hidden, and then returns to Home so
            // the user lands somewhere sensible after signing in.
            if (!show && wasShown) { gate.Visible = false; ShowPage(0); }
            if (!show) return;

            // True for every status except NotActivated, i.e. this PC has signed in before; that
            // adds "Check again" and turns the create button into "Open my account".
            bool offerTrial = li.Status != LicStatus.NotActivated;
            switch (li.Status)
            {
                case LicStatus.Expired:   gTitle.Text = "Your trial has ended"; gSub.Text = "To keep using EdgeLink, get a license on the website (see Pricing), then press Check again."; break;
                case LicStatus.NeedsOnline: gTitle.Text = "License renewal needed"; gSub.Text = "Connect to the internet and press Check again."; break;
                case LicStatus.Revoked:   gTitle.Text = "License disabled"; gSub.Text = "This license was disabled. Please contact us, or sign in with another account."; break;
                case LicStatus.ClockWrong: gTitle.Text = "Check your clock"; gSub.Text = "This PC's date and time look wrong. Fix them, then press Check again."; break;
                default: gTitle.Text = "Welcome"; gSub.Text = "Sign in to start your 7-day free trial. It begins the first time you sign in on a PC - no card needed."; break;
            }
            gCheck.Visible = offerTrial;
            gCreate.Text = offerTrial ? "Open my account" : "Create a free account";
            // The create button is narrowed to 196 so "Check again" fits beside it at x 704, or
            // widened to the full 400 when it's alone.
            gCreate.SetBounds(Dpi.S(500), Dpi.S(430), Dpi.S(offerTrial ? 196 : 400), Dpi.S(46));
            // The license message fills the banner only when the banner is empty, so a message
            // just set by SetAccMsg isn't overwritten; network and clock issues use amber, the
            // rest red.
            if (offerTrial && gBanner.Text.Length == 0 && li.Message.Length > 0)
                gBanner.Set(li.Message, (li.Status == LicStatus.NeedsOnline || li.Status == LicStatus.ClockWrong) ? Theme.Amber : Theme.Red);
            // Pre-fills the advanced address only when the user isn't typing there and it is
            // empty.
            if (gServer.Visible && !gServer.Box.Focused && gServer.Box.Text.Length == 0) gServer.Box.Text = Licensing.Server;
        }

        private static string Plural(int n, string one, string many) { return n + " " + (n == 1 ? one : many); }

        /// <summary>
        /// Used only for a time-limited Valid license, so ValidUntil must have a value. Whole days
        /// come from li.DaysLeft; under a day it counts down, e.g. 2 h 5 min 10 s gives "2 h 5 min
        /// left" and 45 s gives "45 s left".
        /// </summary>
        private static string LeftText(LicenseInfo li)
        {
            TimeSpan span = li.ValidUntil.Value - DateTime.UtcNow;
            // A past end time shows as "0 s left" rather than a negative span.
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;
            if (span.TotalDays >= 1) return Plural(li.DaysLeft, "day left", "days left");
            // Hours are truncated, and never reach 24 here because a full day is caught above.
            if (span.TotalHours >= 1) return (int)span.TotalHours + " h " + span.Minutes + " min left";
            if (span.TotalMinutes >= 1) return span.Minutes + " min " + span.Seconds + " s left";
            return span.Seconds + " s left";
        }

        private static string EndText(LicenseInfo li)
        {
            DateTime local = li.ValidUntil.Value.ToLocalTime();
            // In the last day the end time includes hours, minutes and seconds, which change each
            // second as expiryTimer refreshes the page.
            return (li.ValidUntil.Value - DateTime.UtcNow) < TimeSpan.FromDays(1)
                ? local.ToString("d MMMM yyyy, HH:mm:ss")
                : local.ToString("d MMMM yyyy");
        }

        private void RefreshAccount()
        {
            // Returns early if the account page hasn't been built yet.
            if (cardSignIn == null) return;
            LicenseInfo li = Licensing.Current();
            // Anything other than NotActivated counts as signed in, even an expired or revoked
            // license, so the license card is shown with its problem.
            bool signedIn = li.Status != LicStatus.NotActivated;
            cardSignIn.Visible = !signedIn;
            cardLicense.Visible = signedIn;
            // Shows the effective license server address unless the user is editing the box or has
            // typed something.
            if (!fServer.Box.Focused && fServer.Box.Text.Length == 0) fServer.Box.Text = Licensing.Server;

            Color tone; string plan, big, detail, status; double fraction;
            switch (li.Status)
            {
                case LicStatus.Valid:
                    // A Valid license counts as a trial only when its plan is exactly "TRIAL"; any
                    // other plan shows as ACTIVE.
                    bool trial = li.Plan == "TRIAL";
                    tone = trial ? Theme.Accent2 : Theme.Green;
                    plan = trial ? "FREE TRIAL" : "ACTIVE";
                    if (li.Lifetime) { big = "Lifetime license"; detail = "Thank you! Your license never expires."; status = "Licensed · lifetime"; fraction = 1; }
                    else
                    {
                        big = LeftText(li);
                        string end = EndText(li);
                        detail = trial
                            ? "Your free trial ends on " + end + ". To keep using EdgeLink afterwards, get a license on the website (see Pricing)."
                            : "Active until " + end + ".";
                        status = trial ? "Trial · " + LeftText(li) : "Licensed · until " + li.ValidUntil.Value.ToLocalTime().ToString("d MMM yyyy");
                        // The trial bar measures days left out of 7, clamped to 0.02..1; e.g. 3.5
                        // days gives 0.5, and one hour gives about 0.006, raised to 0.02 so a
                        // sliver stays visible.
                        fraction = trial ? Math.Max(0.02, Math.Min(1, (li.ValidUntil.Value - DateTime.UtcNow).TotalDays / 7.0)) : 1;
                    }
                    break;
                case LicStatus.NeedsOnline:
                    tone = Theme.Amber; plan = "NEEDS INTERNET"; big = "Renewal needed"; detail = li.Message; status = "Needs internet to renew"; fraction = 0; break;
                case LicStatus.Expired:
                    tone = Theme.Red; plan = "ENDED"; big = "License ended"; detail = li.Message; status = "License ended"; fraction = 0; break;
                case LicStatus.Revoked:
                    tone = Theme.Red; plan = "DISABLED"; big = "License disabled"; detail = li.Message; status = "License disabled"; fraction = 0; break;
                case LicStatus.ClockWrong:
                    tone = Theme.Amber; plan = "CLOCK"; big = "Check your clock"; detail = li.Message; status = "Clock looks wrong"; fraction = 0; break;
                default:
                    tone = Theme.Muted; plan = ""; big = ""; detail = ""; status = "Not signed in"; fraction = 0; break;
            }

            accEmail.Text = li.Email;
            accPlan.Color = tone; accPlan.Text = plan;
            // The big line uses normal text colour for a valid license and for the not-signed-in
            // case, and the status colour for every problem state.
            accBig.Color = tone == Theme.Muted ? Theme.Text : (li.Status == LicStatus.Valid ? Theme.Text : tone);
            accBig.Text = big;
            accDetail.Text = detail;

            licBar.Fraction = fraction;
            licBar.Tone = tone;
            licBar.Invalidate();

            // Demo mode changes only the sidebar badge; the Account page above keeps the real
            // license.
            if (demoMode) { tone = Theme.Accent2; status = "Trial · 6 days left"; }
            licBadge.Color = tone;
            licBadge.Text = status;

            // Keep the Start button usable so pressing it opens a "you need a license" prompt.
            btnStart.Enabled = true;
            UpdateGate(li);
        }

        private void SetAccMsg(string text, bool error)
        {
            // Errors are red everywhere; a non-error message is muted on the cards and
            // accent-coloured in the gate banner.
            Color c = error ? Theme.Red : Theme.Muted;
            accMsg.Color = c; accMsg.Text = text; accMsg.Invalidate();
            accUnit.Color = c; accUnit.Text = text; accUnit.Invalidate();
            if (gBanner != null) gBanner.Set(text, error ? Theme.Red : Theme.Accent2);
        }

        private void DoSignIn()
        {
            // Ignored while any license request is running, so double clicks or Enter presses send
            // one request.
            if (licenseBusy) return;
            // The visible surface decides which email and password boxes are read, the gate's or
            // the Account page's.
            bool fromGate = gate != null && gate.Visible;
            Field eField = fromGate ? gEmail : fAccEmail;
            Field pField = fromGate ? gPass : fAccPass;
            string email = eField.Box.Text.Trim();
            string pw = pField.Box.Text;
            if (email.Length == 0 || pw.Length == 0) { SetAccMsg("Enter your email and password.", true); return; }

            string server;
            try
            {
                // A typed address in the gate's advanced field overrides the current server;
                // NormalizeServer throws LicenseException for an address it rejects, which is
                // shown and ends the attempt.
                server = (fromGate && gServer.Visible && gServer.Box.Text.Trim().Length > 0)
                    ? Licensing.NormalizeServer(gServer.Box.Text) : Licensing.Server;
            }
            catch (LicenseException le) { SetAccMsg(le.Message, true); return; }

            licenseBusy = true;
            btnSignIn.Enabled = false; gSignIn.Enabled = false; gSignIn.Text = "Signing in…";
            SetAccMsg("Contacting the license server…", false);

            // The network call runs on a background thread so the window keeps painting; the
            // result comes back through BeginUi.
            new System.Threading.Thread(delegate()
            {
                string err = null, code = "";
                try { Licensing.SignIn(server, email, pw); }
                catch (LicenseException le) { err = le.Message; code = le.Code; }
                catch (Exception ex) { err = "Could not sign in: " + ex.Message; }

                BeginUi(delegate
                {
                    licenseBusy = false;
                    btnSignIn.Enabled = true; gSignIn.Enabled = true; gSignIn.Text = "Sign in";
                    // Offline or server errors open the advanced address field, since a wrong
                    // address is one cause of them.
                    if (err != null && (code == "offline" || code == "server")) SetAdvanced(true);
                    // Both password boxes are cleared on success and on failure, so a password
                    // never stays in either form.
                    fAccPass.Box.Text = ""; gPass.Box.Text = "";
                    if (err != null) SetAccMsg(err, true);
                    else
                    {
                        // Signing in at the built-in address stores an empty setting, so the
                        // config keeps following the built-in address; any other address is stored
                        // explicitly.
                        cfg.LicenseServer = (string.Equals(server, BuildInfo.LicenseServer, StringComparison.OrdinalIgnoreCase) ? "" : server);
                        Licensing.ServerSetting = cfg.LicenseServer;
                        cfg.Save();
                        fServer.Box.Text = server;
                        SetAccMsg("", false);
                        Log("Signed in as " + email);
                    }
                    RefreshAccount();
                });
            }) { IsBackground = true }.Start();
        }

        private void DoSignOut()
        {
            // Only an OK answer continues; Cancel or closing the box leaves everything as it is.
            if (MessageBox.Show(this, "Sign out of this PC?\n\nEdgeLink will stop sharing here until you sign in again. Your license and your other PCs are not affected.",
                    "EdgeLink", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // Sharing stops before the sign-out so nothing keeps running without a license.
            if (running) StopSharing();
            Licensing.SignOut();
            SetAccMsg("", false);
            RefreshAccount();
            Log("Signed out");
        }

        private void DoSaveServer()
        {
            string raw = fServer.Box.Text.Trim();
            try
            {
                // An empty box saves an empty setting, which means the built-in server; anything
                // else must pass NormalizeServer or the catch below shows its message.
                string normalized = (raw.Length == 0) ? "" : Licensing.NormalizeServer(raw);
                // The comparison ignores case, so changing only the capitalisation doesn't sign
                // the user out.
                bool changed = !string.Equals(normalized, cfg.LicenseServer, StringComparison.OrdinalIgnoreCase);
                cfg.LicenseServer = normalized;
                Licensing.ServerSetting = normalized;
                cfg.Save();
                fServer.Box.Text = normalized;
                srvNote.Color = Theme.Green;
                // Shows the address Licensing will actually use, which for an empty setting is the
                // built-in one.
                srvNote.Text = "Saved: " + Licensing.Server;
                if (changed && Licensing.HasSignIn)
                {
                    if (running) StopSharing();   // the license on the old server no longer applies
                    Licensing.SignOut();
                    srvNote.Text += "  (you were signed out - sign in again on the new server)";
                    RefreshAccount();
                }
            }
            catch (LicenseException le) { srvNote.Color = Theme.Red; srvNote.Text = le.Message; }
        }

        private void OpenSite(string path)
        {
            try
            {
                // Only an address typed into the visible advanced field on the gate is used;
                // otherwise null goes to NormalizeServer and its own choice of server applies.
                string server = (gate != null && gate.Visible && gServer.Visible && gServer.Box.Text.Trim().Length > 0)
                    ? gServer.Box.Text : null;
                string baseUrl = Licensing.NormalizeServer(server);
                // UseShellExecute opens the URL with the system's default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(baseUrl + path) { UseShellExecute = true });
            }
            catch (Exception ex) { SetAccMsg("Can't open the website: " + ex.Message, true); }
        }

        // Re-check the license in the background and stop sharing right away if it has lapsed.
        private int lastLicenseRefresh = Environment.TickCount;   // 0 would mean "check immediately"

        private void BackgroundLicenseCheck(bool force)
        {
            // Nothing happens without a stored sign-in or while another license request is
            // running.
            if (licenseBusy || !Licensing.HasSignIn) return;
            licenseBusy = true;
            if (force) SetAccMsg("Checking your license…", false);
            new System.Threading.Thread(delegate()
            {
                string note = null;
                // No point asking the server every 10 minutes: renew every 12 h,
                // and check the expiry clock in between (below).
                bool shouldRefresh = force || (Environment.TickCount - lastLicenseRefresh) > 12 * 3600 * 1000;
                try { if (shouldRefresh) { Licensing.Refresh(); lastLicenseRefresh = Environment.TickCount; } }
                catch (LicenseException le) { if (le.Code != "offline" || force) note = le.Message; }
                // The license is re-evaluated whether or not the refresh succeeded, so a lapsed
                // expiry date still stops sharing offline.
                LicenseInfo li = Licensing.EnsureValid(false);

                BeginUi(delegate
                {
                    licenseBusy = false;
                    RefreshAccount();
                    // A forced check that finds a usable license says so; a timed check with no
                    // problem clears the message line.
                    SetAccMsg(note != null ? note : (force && li.Usable ? "License is valid." : ""), note != null);
                    // If the license went bad while sharing, everything stops and the Account page
                    // explains why; a balloon covers the case where the window is hidden.
                    if (!li.Usable && running)
                    {
                        StopSharing();
                        ShowPage(3);
                        string why = li.Message.Length > 0 ? li.Message : "Your license is no longer valid.";
                        SetAccMsg(why, true);
                        Log("Sharing stopped: " + why);
                        if (!Visible) tray.ShowBalloonTip(5000, "EdgeLink stopped", why, ToolTipIcon.Warning);
                    }
                });
            }) { IsBackground = true }.Start();
        }

        // ----- settings ---------------------------------------------------------

        private Stepper sMax;
        private Field fName, fPort;
        private Txt adminState;
        private Btn btnAdmin;

        private void BuildSettings(Panel p)
        {
            Build.Label(p, "Settings", 20f, true, Theme.Text, 28, 20, 400, 36);
            Build.Label(p, "Changes are saved automatically.", 10f, false, Theme.Muted, 28, 56, 690, 22);

            Card c = new Card();
            c.SetBounds(28, 88, 692, 536);
            p.Controls.Add(c);

            // Rows start 8 px down and each AddRow moves y by 52, so the nine rows below end at 8
            // + 9 × 52 = 476 inside the 536-tall card.
            int y = 8;
            tClip = new Toggle();
            AddRow(c, ref y, "Share clipboard", "Copy on one PC, paste on another: text, images, files and folders.", tClip);
            tView = new Toggle();
            AddRow(c, ref y, "Allow screen viewing", "Client PC: let the main PC show this screen in a window (for meetings).", tView);
            sMax = new Stepper();
            // Range 1 to 4096 MB in steps of 64; the value is stored as whole megabytes in
            // cfg.MaxFileMB.
            sMax.Min = 1; sMax.Max = 4096; sMax.Step = 64; sMax.Suffix = " MB"; sMax.Width = 130;
            AddRow(c, ref y, "Largest file to send", "Bigger copies are skipped, so a mistake can't flood your network.", sMax);
            tHotkey = new Toggle();
            AddRow(c, ref y, "Scroll Lock switches PC", "Main PC: press it to jump to the next PC, and again to come back.", tHotkey);
            tWin = new Toggle();
            AddRow(c, ref y, "Start with Windows", "EdgeLink is ready as soon as you sign in.", tWin);
            tTray = new Toggle();
            AddRow(c, ref y, "Start hidden in the tray", "Don't open the window when EdgeLink starts.", tTray);
            tAuto = new Toggle();
            AddRow(c, ref y, "Connect automatically", "Start sharing as soon as EdgeLink opens.", tAuto);

            fName = new Field(); fName.SetBounds(0, 0, 190, 36);
            AddRow(c, ref y, "This PC's name", "How this PC appears on your other PCs.", fName);
            fPort = new Field(); fPort.SetBounds(0, 0, 100, 36);
            AddRow(c, ref y, "Port", "Every PC must use the same one (and the next number too).", fPort);

            adminState = new Txt(); adminState.SetBounds(0, 0, 150, 36); adminState.Align = StringAlignment.Far;
            btnAdmin = new Btn();
            btnAdmin.Text = "Restart as admin"; btnAdmin.Glyph = Theme.GShield;
            btnAdmin.SetBounds(0, 0, 170, 36);
            btnAdmin.Click += delegate
            {
                // Only when the elevated copy was launched does this one exit; `exiting` makes
                // Close a real exit instead of hiding to the tray.
                if (Elevation.RestartAsAdmin("--elevated")) { exiting = true; Close(); }
            };
            // The row shows the state label when already elevated and the restart button
            // otherwise; the choice is made once, at build time.
            AddRow(c, ref y, "Administrator mode", "Lets EdgeLink control admin windows too (Task Manager, installers, VPN tools).",
                Elevation.IsAdmin ? (Control)adminState : btnAdmin);

            tClip.CheckedChanged += delegate { if (!loading) { cfg.SyncClipboard = tClip.Checked; cfg.Save(); } };
            tView.CheckedChanged += delegate { if (!loading) { cfg.AllowScreenView = tView.Checked; cfg.Save(); } };
            sMax.ValueChanged += delegate { if (!loading) { cfg.MaxFileMB = (int)sMax.Value; cfg.Save(); } };
            tHotkey.CheckedChanged += delegate { if (!loading) { cfg.ScrollLockHotkey = tHotkey.Checked; cfg.Save(); } };
            // Besides saving, the Windows auto-start entry is applied straight away.
            tWin.CheckedChanged += delegate { if (!loading) { cfg.StartWithWindows = tWin.Checked; cfg.Save(); cfg.ApplyAutoStart(); } };
            tTray.CheckedChanged += delegate { if (!loading) { cfg.StartMinimized = tTray.Checked; cfg.Save(); } };
            tAuto.CheckedChanged += delegate { if (!loading) { cfg.AutoConnect = tAuto.Checked; cfg.Save(); } };
            fName.Box.TextChanged += delegate
            {
                if (loading) return;
                string v = fName.Box.Text.Trim();
                // An empty or blank name is never saved; cfg keeps the previous name.
                if (v.Length > 0) { cfg.DeviceName = v; cfg.Save(); }
            };
            // The port is checked when the box loses focus, not per keystroke. 1024..65534 keeps
            // port + 1 valid as well; e.g. "70000" or "abc" puts the saved port back in the box.
            fPort.Box.Leave += delegate
            {
                int port;
                if (int.TryParse(fPort.Box.Text.Trim(), out port) && port >= 1024 && port <= 65534)
                { cfg.Port = port; cfg.Save(); }
                else fPort.Box.Text = cfg.Port.ToString();
            };

            Build.Label(p, "EdgeLink 2.0  ·  encrypted end to end  ·  your data never leaves your network", 8.5f, false, Theme.Muted, 28, 632, 690, 20);
        }

        private void AddRow(Card c, ref int y, string title, string desc, Control ctl)
        {
            Build.Label(c, title, 10.5f, true, Theme.Text, 22, y + 5, 440, 22);
            Build.Label(c, desc, 8.5f, false, Theme.Muted, 22, y + 26, 470, 18);
            // Controls are right-aligned to x 670 and centred in a 50 px row; e.g. a 36-tall field
            // at y 8 gets Top = 8 + 7 = 15.
            ctl.Left = 670 - ctl.Width;
            ctl.Top = y + (50 - ctl.Height) / 2;
            c.Controls.Add(ctl);
            y += 52;
        }

        // ----- data <-> ui ------------------------------------------------------

        private void LoadToUi()
        {
            fKey.Box.Text = cfg.Passphrase;
            fAddr.Box.Text = cfg.ServerAddress;
            // SetSilently sets the toggles without change events, but text boxes still raise
            // TextChanged, which is why callers wrap this in `loading`.
            tClip.SetSilently(cfg.SyncClipboard);
            tView.SetSilently(cfg.AllowScreenView);
            sMax.SetSilently(cfg.MaxFileMB);
            tHotkey.SetSilently(cfg.ScrollLockHotkey);
            tWin.SetSilently(cfg.StartWithWindows);
            tTray.SetSilently(cfg.StartMinimized);
            tAuto.SetSilently(cfg.AutoConnect);
            fName.Box.Text = cfg.DeviceName;
            fPort.Box.Text = cfg.Port.ToString();
            // The label's text and colour follow the elevation state of this process.
            adminState.Set(Elevation.IsAdmin ? "Active" : "Off", 10f, true,
                Elevation.IsAdmin ? Theme.Green : Theme.Muted);
            adminState.Align = StringAlignment.Far;
            ApplyRoleUi();
        }

        private void SetRole(Role r)
        {
            // The role can't change while sharing, and choosing the current role does nothing.
            if (running || cfg.Role == r) return;
            cfg.Role = r;
            cfg.Save();
            ApplyRoleUi();
        }

        private void ApplyRoleUi()
        {
            bool server = cfg.Role == Role.Server;
            chMain.Selected = server;
            chClient.Selected = !server;
            // Both role cards are disabled while sharing, matching the check in SetRole.
            chMain.Enabled = chClient.Enabled = !running;
            chMain.Invalidate(); chClient.Invalidate();

            homeSub.Text = server
                ? "Share this PC's mouse and keyboard with your other PCs."
                : "Let the main PC control this computer.";
            keyTitle.Text = "Pairing key";
            keyDesc.Text = server
                ? "Type this key into EdgeLink on every PC you want to connect. It keeps everyone else out."
                : "Paste the pairing key shown on your main PC.";
            btnNew.Visible = server;

            addrInfo.Visible = server;
            // The main PC lists its own IPv4 addresses so the user can type one on a client if
            // discovery doesn't find it.
            addrInfo.Text = server ? "This PC's address:  " + LocalAddresses() : "";
            addrLabel.Visible = fAddr.Visible = addrHint.Visible = !server;

            // The key and address are frozen while sharing because the running host already uses
            // them.
            fKey.Box.ReadOnly = running;
            fAddr.Box.ReadOnly = running;

            // The Screens page exists only for the main PC, so a client has its nav item hidden
            // and is moved off that page if it was open.
            navs[1].Visible = server;
            tHotkey.Enabled = server;
            if (!server && currentPage == 1) ShowPage(0);
            RefreshAll();
        }

        private void ShowPage(int idx)
        {
            // A client can't open Screens; e.g. ShowPage(1) on a client shows Home instead.
            if (idx == 1 && cfg.Role != Role.Server) idx = 0;
            currentPage = idx;
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i].Visible = (i == idx);
                navs[i].Selected = (i == idx);
                navs[i].Invalidate();
            }
            // Repaints the layout canvas only when the Screens page becomes the visible one.
            if (idx == 1) canvas.Invalidate();
            RefreshAll();
        }

        private void RefreshAll()
        {
            RefreshDevices();
            RefreshStatus();
            if (canvas != null) canvas.Invalidate();
        }

        // Where a PC sits relative to the main one, for the device list.
        private static string Where(Config cfg, string id)
        {
            int col, row;
            // A PC with no cell on the layout gets an empty description.
            if (!cfg.TryGetCell(id, out col, out row)) return "";
            // Offsets are counted from the main PC's cell, with rows growing downward; e.g. dx =
            // 2, dy = 0 gives "2 screens right", and any diagonal offset gives "On the layout".
            int dx = col - cfg.MainCol, dy = row - cfg.MainRow;
            if (dy == 0 && dx == 1) return "Right of this PC";
            if (dy == 0 && dx == -1) return "Left of this PC";
            if (dx == 0 && dy == -1) return "Above this PC";
            if (dx == 0 && dy == 1) return "Below this PC";
            if (dy == 0) return Math.Abs(dx) + " screens " + (dx > 0 ? "right" : "left");
            if (dx == 0) return Math.Abs(dy) + " screens " + (dy > 0 ? "below" : "above");
            return "On the layout";
        }

        private void RefreshDevices()
        {
            if (devList == null) return;
            var rows = new System.Collections.Generic.List<DeviceRow>();

            if (cfg.Role == Role.Server)
            {
                devTitle.Text = "Connected devices";
                // With no server running the list is empty, and the empty-state texts below are
                // shown instead.
                System.Collections.Generic.List<Peer> peers = (server == null)
                    ? new System.Collections.Generic.List<Peer>() : server.Peers();
                // Peers are shown in name order, ignoring case, so the list doesn't reorder as
                // connections change.
                peers.Sort(delegate(Peer a, Peer b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });

                Peer active = (server != null && server.Router != null) ? server.Router.ActivePeer : null;
                int shown = 0;
                foreach (Peer pe in peers)
                {
                    // Post-increment lets the first three peers through (shown 0, 1, 2) and stops
                    // at the fourth.
                    if (shown++ >= 3) break;   // the list shows up to 3 other PCs
                    DeviceRow r = new DeviceRow();
                    r.Name = pe.Name;
                    r.Sub = pe.W + " × " + pe.H + "   ·   " + Where(cfg, pe.Id);
                    // The peer receiving input gets the accent dot and "Controlling"; the rest are
                    // green.
                    r.Dot = (pe == active) ? Theme.Accent2 : Theme.Green;
                    // A negative round-trip time means none has been measured yet, shown as an
                    // ellipsis.
                    r.Right = (pe == active ? "Controlling   " : "") + (pe.RttMs >= 0 ? pe.RttMs + " ms" : "…");
                    r.Tag = pe;
                    r.ButtonText = "View screen";
                    rows.Add(r);
                }
                // The count covers every peer, not just the shown ones; e.g. 5 peers gives "5
                // devices (3 shown)".
                devCount.Text = peers.Count == 0 ? "" : peers.Count + (peers.Count == 1 ? " device" : " devices") + (peers.Count > 3 ? " (3 shown)" : "");
                devList.EmptyTitle = running ? "Waiting for your other PCs" : "Nothing connected yet";
                devList.EmptyText = running
                    ? "On the other PC: open EdgeLink, choose Client PC, enter the pairing key and press Start. It will show up here by itself."
                    : "Press Start sharing, then connect your other PCs with the pairing key above.";
            }
            else
            {
                devTitle.Text = "Main PC";
                devCount.Text = "";
                // A client shows one row: the main PC when connected, a "looking" row while
                // searching, and none when stopped, which leaves the empty text.
                if (running && clientConnected)
                {
                    DeviceRow r = new DeviceRow();
                    r.Name = clientPeerName.Length > 0 ? clientPeerName : "Main PC";
                    r.Sub = clientActive ? "Controlling this PC right now" : "Connected - you can still use this PC normally";
                    r.Dot = clientActive ? Theme.Accent2 : Theme.Green;
                    r.Right = clientActive ? "In use" : "Ready";
                    rows.Add(r);
                }
                else if (running)
                {
                    DeviceRow r = new DeviceRow();
                    r.Name = "Looking for the main PC…";
                    // The searching row says whether the client is discovering the main PC or
                    // trying the typed address.
                    r.Sub = string.IsNullOrEmpty(cfg.ServerAddress)
                        ? "Searching your network automatically" : "Trying " + cfg.ServerAddress;
                    r.Dot = Theme.Amber;
                    r.Right = "";
                    rows.Add(r);
                }
                devList.EmptyTitle = "Not connected";
                devList.EmptyText = "Enter the pairing key from your main PC and press Start sharing.";
            }

            devList.Rows = rows;
            devList.Invalidate();
        }

        private void RefreshStatus()
        {
            if (status == null) return;
            // When stopped, the status only says what Start will do for the current role.
            if (!running)
            {
                status.Set(Theme.Muted, "Not running", cfg.Role == Role.Server ? "Press Start to share" : "Press Start to connect");
                return;
            }
            if (cfg.Role == Role.Server)
            {
                int n = (server == null) ? 0 : server.PeerCount;
                // Controlling a remote PC takes priority over the device count, then no devices,
                // then the connected count.
                if (server != null && server.Router != null && server.Router.IsRemote)
                    status.Set(Theme.Accent2, "Controlling " + activeName, "Scroll Lock or the edge to return");
                else if (n == 0)
                    status.Set(Theme.Amber, "Waiting for devices", "Port " + cfg.Port);
                else
                    status.Set(Theme.Green, n + (n == 1 ? " device" : " devices") + " connected", "Push the mouse to an edge");
            }
            else
            {
                // On a client, the second line tells the user that their screen is being viewed,
                // and otherwise shows the main PC's name.
                if (clientConnected)
                    status.Set(clientActive ? Theme.Accent2 : Theme.Green,
                        clientActive ? "Being controlled" : "Connected",
                        clientViewing ? "Screen is being viewed" : clientPeerName);
                else
                    status.Set(Theme.Amber, "Connecting…", "Looking for the main PC");
            }
        }

        private static string LocalAddresses()
        {
            var list = new System.Collections.Generic.List<string>();
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface ni in
                         System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only interfaces that are up and not loopback are considered.
                    if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    string who = (ni.Name + " " + ni.Description).ToLowerInvariant();
                    // Interfaces whose name or description marks them as virtual machine, WSL or
                    // VPN adapters are skipped, since other PCs on the network usually can't reach
                    // those.
                    if (who.Contains("vethernet") || who.Contains("wsl") || who.Contains("vmware") ||
                        who.Contains("virtualbox") || who.Contains("hyper-v") || who.Contains("vpn") ||
                        who.Contains("tap-")) continue;
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 addresses are listed.
                        if (ip.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        string s = ip.Address.ToString();
                        if (s.StartsWith("169.254.")) continue;   // self-assigned - the other PC can't reach it
                        list.Add(s);
                    }
                }
            }
            catch { }
            // Addresses are joined with ", "; if none remain, or enumeration fails, a note is
            // shown instead.
            return list.Count > 0 ? string.Join(", ", list.ToArray()) : "(not connected to a network)";
        }

        // ----- tray -------------------------------------------------------------

        private void SetupTray()
        {
            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Items.Add("Open EdgeLink", null, delegate { ShowMain(); });
            cm.Items.Add("Start / Stop sharing", null, delegate { if (running) StopSharing(); else StartSharing(); });
            cm.Items.Add("-");
            // Exit from the tray is a real exit, because it sets `exiting` before Close.
            cm.Items.Add("Exit", null, delegate { exiting = true; Close(); });
            tray.ContextMenuStrip = cm;
            tray.Icon = appIcon;
            tray.Text = "EdgeLink";
            // The tray icon stays visible for the whole life of the form, hidden or not;
            // OnFormClosing removes it.
            tray.Visible = true;
            tray.DoubleClick += delegate { ShowMain(); };
        }

        public void ShowMain()
        {
            Show();
            // A minimized window is restored before activation so Show alone doesn't leave it on
            // the taskbar.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        private void StartSharing()
        {
            Cursor.Current = Cursors.WaitCursor;
            // The license check may take a moment, so the wait cursor is shown around it.
            LicenseInfo li = Licensing.EnsureValid(true);
            Cursor.Current = Cursors.Default;
            // Without a usable license the Account page explains why; a never-signed-in PC gets a
            // neutral prompt, any other state an error.
            if (!li.Usable)
            {
                RefreshAccount();
                ShowPage(3);
                string why = li.Status == LicStatus.NotActivated
                    ? "Sign in to start your free trial." : li.Message;
                SetAccMsg(why, li.Status != LicStatus.NotActivated);
                // Started from the tray while hidden, the window is opened so the user can sign
                // in.
                if (!Visible)
                {
                    tray.ShowBalloonTip(5000, "EdgeLink needs a license", why, ToolTipIcon.Info);
                    ShowMain();
                }
                return;
            }

            // Keys shorter than 8 characters are refused before any host is created.
            if (cfg.Passphrase.Length < 8)
            {
                MessageBox.Show(this, "Please enter a pairing key of at least 8 characters.\nUse the same key on every PC (press \"New key\" on the main PC and copy it).",
                    "EdgeLink", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ShowPage(0);
                return;
            }
            // Saved before starting, so the settings on disk (including a first-run key) match
            // what the hosts are started with.
            cfg.Save();
            try
            {
                clip = new ClipboardSync(cfg, Log);
                if (cfg.Role == Role.Server)
                {
                    server = new ServerHost(cfg, Log, clip);
                    // PeersChanged is raised off the UI thread, so the refresh goes through
                    // BeginUi.
                    server.PeersChanged += delegate { BeginUi(delegate { RefreshAll(); }); };
                    server.Start();
                    // Router activity drives the cursor hiding and the "Controlling" status.
                    server.Router.ActiveChanged += OnRouterActive;
                }
                else
                {
                    client = new ClientHost(cfg, Log, clip);
                    client.ConnectionChanged += OnClientConnection;
                    client.ActiveChanged += OnClientActive;
                    // The flag is set before marshalling so a tick already in progress sees the
                    // new value too.
                    client.ViewingChanged += delegate(bool on)
                    {
                        clientViewing = on;
                        BeginUi(delegate
                        {
                            RefreshAll();
                            if (on) tray.ShowBalloonTip(3000, "Your screen is being viewed",
                                "The main PC is showing this screen in a window.", ToolTipIcon.Info);
                        });
                    };
                    client.Start();
                }
                // Set only after the host started, so a failure leaves running false.
                running = true;
                SetRunningUi();
            }
            catch (Exception ex)
            {
                Log("Could not start: " + ex.Message);
                MessageBox.Show(this, "Could not start: " + ex.Message +
                    "\n\nIs another copy of EdgeLink (or Synergy / Barrier / Input Leap) running, or is the port already in use?\nYou can change the port in Settings.",
                    "EdgeLink", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Disposes whatever was created before the failure and resets the UI to stopped.
                StopSharing();
            }
        }

        private void OpenViewer(Peer pe)
        {
            // Viewing needs a running main PC, so this does nothing on a client or when stopped.
            if (server == null) return;
            ViewerForm existing;
            // A live window for the same peer is reused; a disposed one is replaced.
            if (viewers.TryGetValue(pe.Id, out existing) && !existing.IsDisposed)
            { existing.Show(); existing.Activate(); return; }
            ViewerForm v = new ViewerForm(server, pe);
            viewers[pe.Id] = v;
            // The closed window removes its own entry so the next click creates a new one.
            v.FormClosed += delegate { viewers.Remove(pe.Id); };
            v.Show();
        }

        private void CloseViewers()
        {
            // Iterates over a copy because closing a viewer raises FormClosed, which removes it
            // from the dictionary during the loop.
            foreach (ViewerForm v in new System.Collections.Generic.List<ViewerForm>(viewers.Values))
            { try { v.Close(); } catch { } }
            viewers.Clear();
        }

        private void SetRunningUi()
        {
            btnStart.Text = running ? "Stop sharing" : "Start sharing";
            btnStart.Glyph = running ? Theme.GStop : Theme.GPlay;
            btnStart.Kind = running ? BtnKind.Ghost : BtnKind.Primary;
            btnStart.Invalidate();
            // Name and port are locked while sharing, since the running hosts already use them.
            fPort.Enabled = fName.Enabled = !running;
            ApplyRoleUi();
        }

        private void StopSharing()
        {
            // Cleared first so the ticker and handlers see the stopped state at once.
            running = false;
            // Viewers are closed before the server they were created with is disposed.
            CloseViewers();
            clientViewing = false;
            // Each dispose has its own guard so one failing doesn't leave the others running.
            // Calling this while nothing runs only resets the state and UI.
            try { if (server != null) server.Dispose(); } catch { }
            try { if (client != null) client.Dispose(); } catch { }
            try { if (clip != null) clip.Dispose(); } catch { }
            server = null; client = null; clip = null;
            clientConnected = false; clientActive = false; clientPeerName = ""; activeName = "";
            cursorWantHidden = false;      // never leave the user without a visible mouse
            // Applied on this thread as well as via the worker, so the cursor is restored before
            // this method returns.
            ApplyCursorState();
            SetRunningUi();
            tray.Text = "EdgeLink - stopped";
        }

        // ----- remote cursor hiding ----------------------------------------------
        // Hiding / restoring the cursors runs on its own thread so it never blocks the caller.
        private readonly object cursorLock = new object();
        /// <summary>
        /// An auto-reset event folds several quick Set calls into one wake-up; the worker then
        /// applies the latest cursorWantHidden, so no state is lost.
        /// </summary>
        private readonly System.Threading.AutoResetEvent cursorSignal = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Volatile because it is written by router callbacks and StopSharing and read on the
        /// cursor thread.
        /// </summary>
        private volatile bool cursorWantHidden;

        private void StartCursorWorker()
        {
            new System.Threading.Thread(delegate()
            {
                while (true)
                {
                    // Sleeps until signalled; as a background thread it ends with the process, so
                    // the loop has no exit.
                    cursorSignal.WaitOne();
                    ApplyCursorState();
                }
            }) { IsBackground = true, Name = "EdgeLink cursor" }.Start();
        }

        // One state, so rapid changes can never hide the cursor last and leave it invisible.
        private void ApplyCursorState()
        {
            // The lock keeps the worker and StopSharing from hiding and restoring at the same
            // moment.
            lock (cursorLock)
            {
                if (cursorWantHidden) Native.HideCursors();
                else Native.RestoreCursors();
            }
        }

        /// <summary>
        /// Router callback: a peer means input now goes to a remote PC, so the local cursor is
        /// hidden; null means control is back here.
        /// </summary>
        private void OnRouterActive(Peer p)
        {
            if (p != null) { activeName = p.Name; cursorWantHidden = true; }
            else { activeName = ""; cursorWantHidden = false; }
            cursorSignal.Set();
            // The router's thread only sets state and signals; the controls are updated on the UI
            // thread.
            BeginUi(delegate { RefreshAll(); });
        }

        // ----- coming back from sleep / a screen lock -------------------------

        private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            try
            {
                if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
                {
                    // Power goes away in seconds - return the peer NOW, while we still can.
                    GiveControlBack();
                }
                else if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                {
                    // After sleep, hooks and links are rebuilt; see RecoverAfterWake.
                    RecoverAfterWake("resumed from sleep");
                }
            }
            catch { }
        }

        private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            try
            {
                switch (e.Reason)
                {
                    case Microsoft.Win32.SessionSwitchReason.SessionLogoff:
                    case Microsoft.Win32.SessionSwitchReason.SessionLock:
                        // Locking or logging off hands input back to this PC first, so the user
                        // isn't left controlling another screen from a locked session.
                        GiveControlBack();
                        break;
                    case Microsoft.Win32.SessionSwitchReason.ConsoleConnect:
                    case Microsoft.Win32.SessionSwitchReason.RemoteDisconnect:
                    case Microsoft.Win32.SessionSwitchReason.SessionLogon:
                    case Microsoft.Win32.SessionSwitchReason.SessionUnlock:
                        // On unlock, logon or console reconnect, the connection is refreshed like
                        // after sleep.
                        RecoverAfterWake("session " + e.Reason);
                        break;
                }
            }
            catch { }
        }

        private void GiveControlBack()
        {
            // Reads the field once, because StopSharing on another thread can set it to null
            // between the check and the call.
            ServerHost s = server;
            if (s != null && s.Router != null) s.Router.ForceLocal();
        }

        private void RecoverAfterWake(string why)
        {
            ServerHost s = server;
            ClientHost c = client;
            if (s == null && c == null) return;
            Log("PC " + why + ": refreshing the connection");
            // On the main PC, input is taken back locally first, then the hooks are reinstalled
            // and links reset; a client only resets its link.
            if (s != null) { if (s.Router != null) { s.Router.ForceLocal(); s.Router.ReinstallHooks(); } s.ResetLinks(); }
            if (c != null) c.ResetLink();
        }

        private void OnClientConnection(bool connected, string name)
        {
            clientConnected = connected;
            // A disconnect also clears the peer name and the controlling flag, so the UI can't
            // show "Being controlled" with no connection.
            clientPeerName = connected ? name : "";
            if (!connected) clientActive = false;
            BeginUi(delegate
            {
                RefreshAll();
                // The tray tooltip shows the connection state when the window is hidden.
                tray.Text = connected ? "EdgeLink - connected to " + name : "EdgeLink - not connected";
            });
        }

        private void OnClientActive(bool on)
        {
            // Set before marshalling; RefreshAll reads it on the UI thread.
            clientActive = on;
            BeginUi(delegate { RefreshAll(); });
        }

        // ----- launcher hooks (kept for debugging) ------------------------------

        internal void ShotMessage(string text, bool error)
        {
            SetAccMsg(text, error);
        }

        // Shows a page pre-loaded with demo data, so the devices list and layout
        // look real without two PCs.
        internal void ShotPage(int idx)
        {
            // Any index of 5 or more leaves demo mode and shows the real license state.
            if (idx >= 5) { demoMode = false; RefreshAccount(); return; }   // back = the real thing
            demoMode = true;     // every page shows demo data, even with no account
            RefreshAccount();
            ShowPage(idx);
        }

        internal void DemoMode()
        {
            demoMode = true;
            RefreshAccount();
            // The config is changed with `loading` set so the text box handlers don't save the
            // demo name.
            loading = true;
            cfg.Role = Role.Server;
            cfg.DeviceName = "DESKTOP";
            cfg.ResetLayout();
            LoadToUi();
            loading = false;
            // The demo server gets do-nothing log delegates and two fake peers, and is never
            // started, so the lists and layout show data with no network.
            server = new ServerHost(cfg, delegate { }, new ClipboardSync(cfg, delegate { }));
            server.AddDemoPeer("laptop-1", "HORIZONLUX", 1920, 1080, 3);
            server.AddDemoPeer("tablet-1", "STUDIO-PC", 2560, 1440, 7);
            // Marks the app as sharing so the status and Stop button match the demo data.
            running = true;
            SetRunningUi();
            Log("Ready - waiting for your other PCs (port 24800)");
            Log("HORIZONLUX connected (1920x1080)");
            Log("STUDIO-PC connected (2560x1440)");
            RefreshAll();
        }

        // ----- UI thread helpers + log ------------------------------------------

        private void BeginUi(Action a) { if (!IsDisposed && IsHandleCreated) { try { BeginInvoke(a); } catch { } } }

        /// <summary>
        /// Static, so every caller writing to the log file shares one lock and lines don't
        /// interleave.
        /// </summary>
        private static readonly object logLock = new object();

        // EdgeLink runs with no console, so everything the user can see in the
        // Activity page is also kept on disk.
        private static void LogToFile(string line)
        {
            try
            {
                lock (logLock)
                {
                    string path = Path.Combine(Config.Dir, "log.txt");
                    Directory.CreateDirectory(Config.Dir);
                    // Once the file passes 512 KB it is deleted and a fresh one begins, keeping
                    // the log size bounded.
                    if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024) File.Delete(path);
                    // File lines carry the full date and milliseconds; the on-screen copy shows
                    // only the time.
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
                }
            }
            catch { }
        }

        private void Log(string text)
        {
            // Written to disk on the calling thread, so the file gets the line even if the UI post
            // is dropped.
            LogToFile(text);
            BeginUi(delegate
            {
                string line = DateTime.Now.ToString("HH:mm:ss") + "  " + text;
                string cur = txtLog.Text;
                // The on-screen log is trimmed once it passes 12,000 characters, keeping the last
                // 8,000; e.g. 12,500 characters become 8,000 plus the new line.
                if (cur.Length > 12000) cur = cur.Substring(cur.Length - 8000);
                txtLog.Text = cur + (cur.Length > 0 ? "\r\n" : "") + line;
                // Moving the caret to the end and scrolling keeps the newest line in view.
                txtLog.SelectionStart = txtLog.TextLength;
                txtLog.ScrollToCaret();
            });
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The clipboard listener is bound to this handle, so it is registered on each new
            // handle and removed in OnHandleDestroyed.
            Native.AddClipboardFormatListener(Handle);
            Theme.DarkTitleBar(this);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            try { Native.RemoveClipboardFormatListener(Handle); } catch { }
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x031D)   // WM_CLIPBOARDUPDATE
            {
                // Reads the field once because StopSharing can clear it; clipboard changes are
                // ignored while not sharing.
                ClipboardSync c = clip;
                if (c != null) c.NotifyLocalChange();
            }
            base.WndProc(ref m);
        }

        protected override void SetVisibleCore(bool value)
        {
            // Creating the handle here lets BeginInvoke work even when the window is never shown,
            // as when starting in the tray.
            if (!IsHandleCreated) CreateHandle();
            if (!shownOnce)
            {
                shownOnce = true;
                // Started into the tray or the user asked for it: never open.
                if (startInTray || cfg.StartMinimized) value = false;
                // Posted so auto-start runs once the message loop is going, after the form has
                // finished becoming visible or staying hidden.
                BeginInvoke(new Action(AutoStartIfNeeded));
            }
            base.SetVisibleCore(value);
        }

        private void AutoStartIfNeeded()
        {
            // Refresh the license in the background first (the cached one is used meanwhile).
            BackgroundLicenseCheck(true);
            // Auto-connect needs a valid pairing key; StartSharing still checks the license
            // itself, independently of the check just started.
            if (cfg.AutoConnect && !running && cfg.Passphrase.Length >= 8) StartSharing();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only the user closing the window is turned into hiding; tray Exit, restart as admin
            // and other close reasons fall through to the real shutdown.
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;       // keep running: close = minimize to tray
                Hide();
                // The tray hint is shown only the first time the window is hidden this way.
                if (!balloonShown) { balloonShown = true; tray.ShowBalloonTip(3000, "EdgeLink is still running", "Right-click the tray icon to open or exit.", ToolTipIcon.Info); }
                return;
            }
            // Shutdown order: stop license push, stop sharing, stop the ticker and remove the tray
            // icon, then make sure the cursor is visible and release the 1 ms timer resolution.
            Licensing.StopWatching();
            StopSharing();
            ticker.Stop();
            tray.Visible = false;
            tray.Dispose();
            Native.RestoreCursors();
            Native.timeEndPeriod(1);
            base.OnFormClosing(e);
        }
    }
}
