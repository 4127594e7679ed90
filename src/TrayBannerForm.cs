/*
 * Shows today's Bikram Sambat date as a small borderless, topmost pill that sits above the taskbar
 * and is kept out of the taskbar itself. The constructor converts the current date with
 * NepaliCalendar.AdToBs, builds the controls and context menu, renders the text, places the window
 * and starts a polling timer. UpdateBannerDisplay composes the text from the shared AppSettings
 * and resizes the window to fit it, and PositionAboveTaskbar places the window at a saved custom
 * point or at the bottom-right of the primary working area. The timer watches whether the
 * foreground window is maximized and switches a faded "ghost" state on and off. Context menu
 * handlers write to AppSettings, call Save, then re-render and rebuild the menu as needed.
 */
#nullable enable annotations
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EvriNix.Desktop.Patro
{
    public partial class TrayBannerForm : Form
    {
        /// <summary>
        /// Shared settings object; menu handlers, drag and positioning write its fields and call
        /// Save, and UpdateBannerDisplay reads the display toggles from it on every refresh.
        /// </summary>
        private AppSettings settings;
        /// <summary>
        /// Callbacks supplied by the owner; the flag, the label and the menu items invoke them
        /// without knowing what they do.
        /// </summary>
        private Action onOpenGadget;
        private Action onOpenConverter;
        private Action onOpenSettings;
        /// <summary>
        /// Optional; it is invoked only after the language menu changes the setting, behind a null
        /// check.
        /// </summary>
        private Action? onLanguageChanged;
        private Action onExit;

        // Controls
        private PictureBox picNepalFlag = null!;
        /// <summary>
        /// AutoSize label whose measured text width decides the form width in UpdateBannerDisplay.
        /// </summary>
        private Label lblDateText = null!;
        /// <summary>
        /// Created once and assigned as the form's ContextMenuStrip; BuildContextMenu clears and
        /// refills its items rather than replacing it.
        /// </summary>
        private ContextMenuStrip contextMenu = null!;
        
        // Collision detector timer
        private System.Windows.Forms.Timer collisionTimer = null!;
        /// <summary>
        /// True while the foreground window is maximized and AutoDodgeMaximized is on; it lowers
        /// opacity, ignores the saved custom position, shrinks the bottom gap and stops drags from
        /// saving a position.
        /// </summary>
        private bool isGhostMode = false;
        /// <summary>
        /// Set by the enter and leave handlers on the form and both child controls; while true,
        /// ghost fading is held off and OnPaint uses the darker border.
        /// </summary>
        private bool isMouseOver = false;

        // P/Invoke for edge-to-edge dragging (WM_NCLBUTTONDOWN)
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool ReleaseCapture();

        /// <summary>
        /// Used with WM_NCLBUTTONDOWN and HT_CAPTION so Windows treats the press as a title-bar
        /// press and runs its own move loop for this borderless window.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// Returns a GDI region handle that must be freed with DeleteObject once a Region has been
        /// built from it.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);

        [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
        public static extern bool DeleteObject(IntPtr hObject);

        // Window maximized checking API
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// The struct's length field must hold its size before the call, or the call fails.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// Only showCmd is read; the other fields exist so the struct's size and offsets match what
        /// GetWindowPlacement writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public Point ptMinPosition;
            public Point ptMaxPosition;
            public Rectangle rcNormalPosition;
        }

        /// <summary>
        /// Gregorian date on display; the tithi is computed from it, while the other date parts
        /// come from the BS conversion below.
        /// </summary>
        private DateTime currentAdDate;
        /// <summary>
        /// Kept in step with currentAdDate by the constructor and RefreshDate.
        /// </summary>
        private Common.BsDate currentBsDate;

        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;
        /// <summary>
        /// showCmd value meaning the window is maximized.
        /// </summary>
        private const int SW_SHOWMAXIMIZED = 3;
        
        /// <summary>
        /// Screen coordinates from Control.MousePosition, so presses on the child controls and on
        /// the form are measured in the same space.
        /// </summary>
        private Point dragStartScreenPoint;
        private bool isLeftMouseDown = false;

        /// <summary>
        /// Dates are set first because UpdateBannerDisplay reads them.
        /// </summary>
        public TrayBannerForm(AppSettings appSettings, Action openGadget, Action openConverter, Action openSettings, Action exitApp, Action? languageChanged = null)
        {
            settings = appSettings;
            onOpenGadget = openGadget;
            onOpenConverter = openConverter;
            onOpenSettings = openSettings;
            onLanguageChanged = languageChanged;
            onExit = exitApp;

            currentAdDate = DateTime.Now;
            currentBsDate = Common.NepaliCalendar.AdToBs(currentAdDate);

            // InitializeComponent must run before UpdateBannerDisplay, which dereferences
            // picNepalFlag and lblDateText; positioning comes last because the default spot
            // depends on the final Width.
            InitializeComponent();
            UpdateBannerDisplay();
            PositionAboveTaskbar();

            // Start collision detection timer
            collisionTimer = new System.Windows.Forms.Timer();
            // Polls the foreground window about once a second; a WinForms timer ticks on the UI
            // thread, so the handler can set Opacity and Location directly.
            collisionTimer.Interval = 900;
            collisionTimer.Tick += CollisionTimer_Tick;
            collisionTimer.Start();
        }

        /// <summary>
        /// The glass effect needs a window handle, so it is applied here instead of in the
        /// constructor.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            AcrylicHelper.EnableGlassmorphism(this, Color.FromArgb(235, 255, 255, 255), false);
        }

        /// <summary>
        /// Mouse handlers are attached to the form and to both child controls because a press on a
        /// child goes to that child and not to the form, so the whole pill can start a drag and
        /// track hover.
        /// </summary>
        private void InitializeComponent()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            
            // Light Aerogel Theme
            BackColor = Color.FromArgb(248, 250, 252);
            ForeColor = Color.FromArgb(15, 23, 42);
            Opacity = 0.96;

            Cursor = Cursors.Hand;

            contextMenu = new ContextMenuStrip();
            BuildContextMenu();
            ContextMenuStrip = contextMenu;

            // Nepal Flag PictureBox
            picNepalFlag = new PictureBox
            {
                Size = new Size(18, 22),
                Location = new Point(8, 4),
                Image = NepalFlagRenderer.GetFlagBitmap(22),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            picNepalFlag.Click += (s, e) => onOpenGadget();
            picNepalFlag.DoubleClick += (s, e) => onOpenConverter();
            
            // Edge-to-edge dragging events for child controls
            picNepalFlag.MouseDown += Form_MouseDown;
            picNepalFlag.MouseMove += Form_MouseMove;
            picNepalFlag.MouseUp += Form_MouseUp;
            picNepalFlag.MouseEnter += Widget_MouseEnter;
            picNepalFlag.MouseLeave += Widget_MouseLeave;

            // Dynamic Date Label
            lblDateText = new Label
            {
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(30, 6),
                AutoSize = true,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            lblDateText.Click += (s, e) => onOpenGadget();
            lblDateText.DoubleClick += (s, e) => onOpenConverter();
            
            // Edge-to-edge dragging events for child controls
            lblDateText.MouseDown += Form_MouseDown;
            lblDateText.MouseMove += Form_MouseMove;
            lblDateText.MouseUp += Form_MouseUp;
            lblDateText.MouseEnter += Widget_MouseEnter;
            lblDateText.MouseLeave += Widget_MouseLeave;

            Controls.Add(picNepalFlag);
            Controls.Add(lblDateText);

            MouseDown += Form_MouseDown;
            MouseMove += Form_MouseMove;
            MouseUp += Form_MouseUp;
            MouseEnter += Widget_MouseEnter;
            MouseLeave += Widget_MouseLeave;
        }

        /// <summary>
        /// Public entry point so the owner can refresh the menu text after a setting changes
        /// elsewhere.
        /// </summary>
        public void RebuildContextMenu()
        {
            BuildContextMenu();
        }

        /// <summary>
        /// Recreates every item from the current settings. Check marks are read once at build time,
        /// so handlers that change a checked setting call BuildContextMenu again, while the lock
        /// and startup items update their own Checked instead.
        /// </summary>
        private void BuildContextMenu()
        {
            // Returns if the menu has not been created yet.
            if (contextMenu == null) return;
            contextMenu.Items.Clear();

            // Any value other than "ne", null included, gives English captions.
            bool isEn = settings.OptionsLanguage != "ne";

            contextMenu.Items.Add(isEn ? "📅 Open SajiloPatro" : "📅 सजिलो पात्रो खोल्नुहोस्", null, (s, e) => onOpenGadget());
            contextMenu.Items.Add(isEn ? "⚡ Date Converter (Win + Shift + D)" : "⚡ मिति रूपान्तरक (Win + Shift + D)", null, (s, e) => onOpenConverter());
            
            contextMenu.Items.Add(new ToolStripSeparator());

            // Widget Display Mode Submenu
            var modeMenu = new ToolStripMenuItem(isEn ? "Widget Display Mode" : "विजेट ढाँचा (Widget Display)");
            // Each mode item is checked when the stored mode matches its string and calls
            // ChangeMode with that string.
            var mPill = new ToolStripMenuItem(isEn ? "Compact Pill (१८ कार्तिक, मंगलबार)" : "कम्प्याक्ट पिल (१८ कार्तिक, मंगलबार)", null, (s, e) => ChangeMode("CompactPill")) { Checked = settings.TrayBannerMode == "CompactPill" };
            var mMinimal = new ToolStripMenuItem(isEn ? "Minimal Date (१८ कार्तिक)" : "मिनिमल मिति (१८ कार्तिक)", null, (s, e) => ChangeMode("MinimalBadge")) { Checked = settings.TrayBannerMode == "MinimalBadge" };
            var mStrip = new ToolStripMenuItem(isEn ? "Full Strip (Detailed Info)" : "विस्तृत स्ट्रिप (विस्तृत जानकारी)", null, (s, e) => ChangeMode("FullStrip")) { Checked = settings.TrayBannerMode == "FullStrip" };
            modeMenu.DropDownItems.AddRange(new ToolStripItem[] { mPill, mMinimal, mStrip });
            contextMenu.Items.Add(modeMenu);

            // Workweek Rules Submenu
            var workweekMenu = new ToolStripMenuItem(isEn ? "Workweek & Weekend" : "कार्यतालिका बिदा प्रणाली (Workweek)");
            // The workweek choice decides whether Sunday counts as a holiday in
            // UpdateBannerDisplay.
            var mWork5 = new ToolStripMenuItem(isEn ? "5-Day Week (Sat & Sun Off)" : "५-दिने हप्ता (शनि र आइतबार बिदा)", null, (s, e) => {
                settings.WorkweekMode = "5day";
                settings.Save();
                UpdateBannerDisplay();
                BuildContextMenu();
            }) { Checked = settings.WorkweekMode == "5day" };
            var mWork6 = new ToolStripMenuItem(isEn ? "6-Day Week (Saturday Only Off)" : "६-दिने हप्ता (शनिबार मात्र बिदा)", null, (s, e) => {
                settings.WorkweekMode = "6day";
                settings.Save();
                UpdateBannerDisplay();
                BuildContextMenu();
            }) { Checked = settings.WorkweekMode == "6day" };
            workweekMenu.DropDownItems.AddRange(new ToolStripItem[] { mWork5, mWork6 });
            contextMenu.Items.Add(workweekMenu);

            // -1 in both coordinates means no custom position, so PositionAboveTaskbar falls back
            // to the default corner.
            contextMenu.Items.Add(isEn ? "📍 Reset to Taskbar" : "📍 पूर्वनिर्धारित स्थानमा टाँस्नुहोस् (Reset to Taskbar)", null, (s, e) => { settings.PillCustomX = -1; settings.PillCustomY = -1; settings.Save(); PositionAboveTaskbar(); });

            var mLock = new ToolStripMenuItem(isEn ? "🔒 Lock Pill Position" : "🔒 स्थान लक गर्नुहोस् (Lock Position)");
            mLock.Checked = settings.PillIsLocked;
            // Form_MouseDown and Form_MouseMove check this flag, so a locked pill never starts a
            // drag.
            mLock.Click += (s, e) => {
                settings.PillIsLocked = !settings.PillIsLocked;
                mLock.Checked = settings.PillIsLocked;
                settings.Save();
            };
            contextMenu.Items.Add(mLock);

            // Element Toggles
            var toggleMenu = new ToolStripMenuItem(isEn ? "🧩 Display Elements" : "🧩 विजेट विवरणहरू (Display Elements)");
            // Each toggle flips its flag, saves, re-renders (the width can change) and rebuilds
            // the menu to refresh the check marks.
            var tFlag = new ToolStripMenuItem(isEn ? "🇳🇵 Nepal Flag" : "🇳🇵 नेपालको झण्डा", null, (s, e) => { settings.PillShowFlag = !settings.PillShowFlag; settings.Save(); UpdateBannerDisplay(); BuildContextMenu(); }) { Checked = settings.PillShowFlag };
            var tTithi = new ToolStripMenuItem(isEn ? "📅 Tithi & Paksha" : "📅 तिथि तथा पक्ष", null, (s, e) => { settings.PillShowTithi = !settings.PillShowTithi; settings.Save(); UpdateBannerDisplay(); BuildContextMenu(); }) { Checked = settings.PillShowTithi };
            var tDay = new ToolStripMenuItem(isEn ? "⏱️ Day of Week" : "⏱️ बार (Day of Week)", null, (s, e) => { settings.PillShowDayOfWeek = !settings.PillShowDayOfWeek; settings.Save(); UpdateBannerDisplay(); BuildContextMenu(); }) { Checked = settings.PillShowDayOfWeek };
            var tHol = new ToolStripMenuItem(isEn ? "🔴 Holiday Indicator" : "🔴 बिदा सूचक (Holiday Badge)", null, (s, e) => { settings.PillShowHoliday = !settings.PillShowHoliday; settings.Save(); UpdateBannerDisplay(); BuildContextMenu(); }) { Checked = settings.PillShowHoliday };
            toggleMenu.DropDownItems.AddRange(new ToolStripItem[] { tFlag, tTithi, tDay, tHol });
            contextMenu.Items.Add(toggleMenu);

            contextMenu.Items.Add(isEn ? "🔄 Sync & Check for Updates" : "🔄 अनलाइन सिङ्क तथा अपडेट जाँच", null, (s, e) => {
                // The completion callback goes through BeginInvoke, so the display update and
                // message boxes run on the form's thread whatever thread the sync service calls
                // back on.
                Patro.HolidaySyncService.InitializeAndSyncAsync(() => {
                    this.BeginInvoke(new Action(() => {
                        UpdateBannerDisplay();
                        // Language is read again here because it may have changed while the sync
                        // was running.
                        bool curEn = settings.OptionsLanguage != "ne";
                        if (HolidaySyncService.HasBinaryUpdate)
                        {
                            string msg = curEn 
                                ? "A new version of SajiloPatro (" + HolidaySyncService.LatestVersion + ") is available!\n\n" + HolidaySyncService.ReleaseNotes + "\n\nDo you want to download and update now?"
                                : "सजिलो पात्रोको नयाँ संस्करण " + HolidaySyncService.LatestVersion + " उपलब्ध छ!\n\n" + HolidaySyncService.ReleaseNotes + "\n\nके तपाईं अहिले डाउनलोड गरी अपडेट गर्न चाहनुहुन्छ?";
                            string title = curEn ? "Update Available" : "अपडेट उपलब्ध छ";
                            
                            DialogResult dialogRes = MessageBox.Show(msg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                            if (dialogRes == DialogResult.Yes)
                            {
                                // Only failure is reported; success shows nothing from here. The
                                // IsDisposed check and the empty catch cover the form being gone
                                // by the time the download finishes.
                                Action<bool, string?> updateCallback = (success, errMsg) => {
                                    if (!success && !this.IsDisposed)
                                    {
                                        try
                                        {
                                            this.BeginInvoke(new Action(() => {
                                                MessageBox.Show(
                                                    (curEn ? "Failed to download update: " : "अपडेट डाउनलोड गर्न असफल भयो: ") + (errMsg ?? (curEn ? "Unknown error" : "अज्ञात त्रुटि")),
                                                    curEn ? "Update Error" : "अपडेट त्रुटि", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                            }));
                                        }
                                        catch { }
                                    }
                                };
                                HolidaySyncService.DownloadAndExecuteUpdate(updateCallback);
                            }
                        }
                        else
                        {
                            MessageBox.Show(
                                curEn ? "SajiloPatro is up to date. Public holidays have been synced." : "सजिलो पात्रो पूर्ण रूपमा अद्यावधिक छ। सार्वजनिक बिदाहरू सिङ्क भए।",
                                curEn ? "Sync Complete" : "सिङ्क सम्पन्न",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }));
                });
            });

            // Flips RunOnStartup, updates its own check mark and saves.
            var mStartup = new ToolStripMenuItem(isEn ? "🚀 Start with Windows" : "विन्डोज सुरु हुँदा आफै खुल्ने (Startup)");
            mStartup.Checked = settings.RunOnStartup;
            mStartup.Click += (s, e) => {
                settings.RunOnStartup = !settings.RunOnStartup;
                mStartup.Checked = settings.RunOnStartup;
                settings.Save();
            };
            contextMenu.Items.Add(mStartup);

            var langMenu = new ToolStripMenuItem(isEn ? "🌐 Options Language" : "🌐 सेटिङ्स भाषा (Language)");
            // The menu is rebuilt in the new language before the owner is notified.
            var lEn = new ToolStripMenuItem("English", null, (s, e) => { settings.OptionsLanguage = "en"; settings.Save(); BuildContextMenu(); if (onLanguageChanged != null) onLanguageChanged(); }) { Checked = isEn };
            var lNe = new ToolStripMenuItem("नेपाली (Nepali)", null, (s, e) => { settings.OptionsLanguage = "ne"; settings.Save(); BuildContextMenu(); if (onLanguageChanged != null) onLanguageChanged(); }) { Checked = !isEn };
            langMenu.DropDownItems.AddRange(new ToolStripItem[] { lEn, lNe });
            contextMenu.Items.Add(langMenu);

            contextMenu.Items.Add(new ToolStripSeparator());
            // Hides the pill and saves ShowTrayBanner as false.
            contextMenu.Items.Add(isEn ? "👁️ Hide Taskbar Widget" : "👁️ विजेट लुकाउनुहोस् (Hide Widget)", null, (s, e) => { Hide(); settings.ShowTrayBanner = false; settings.Save(); });
            contextMenu.Items.Add(isEn ? "⚙️ App Settings & Uninstall" : "⚙️ एप सेटिङ्स तथा अनइन्स्टल", null, (s, e) => onOpenSettings());
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(isEn ? "❌ Exit" : "❌ बन्द गर्नुहोस् (Exit)", null, (s, e) => onExit());
        }

        /// <summary>
        /// Hover lifts opacity to the stored value plus 0.05, capped at 1.0: 0.90 becomes 0.95 and
        /// 0.98 becomes 1.0.
        /// </summary>
        private void Widget_MouseEnter(object sender, EventArgs e)
        {
            isMouseOver = true;
            Opacity = Math.Min(1.0, settings.Opacity + 0.05);
            Invalidate();
        }

        /// <summary>
        /// On leave the pill returns to 0.35 in ghost mode, or to the stored opacity clamped to
        /// 0.5–1.0, so a stored 0.3 gives 0.5.
        /// </summary>
        private void Widget_MouseLeave(object sender, EventArgs e)
        {
            isMouseOver = false;
            if (isGhostMode && settings.AutoDodgeMaximized)
            {
                Opacity = 0.35;
            }
            else
            {
                Opacity = Math.Max(0.5, Math.Min(1.0, settings.Opacity));
            }
            Invalidate();
        }

        /// <summary>
        /// With the feature off it leaves ghost mode once, restoring opacity and position, and then
        /// does nothing more. With it on, it checks whether the foreground window is maximized.
        /// </summary>
        private void CollisionTimer_Tick(object sender, EventArgs e)
        {
            if (!settings.AutoDodgeMaximized)
            {
                if (isGhostMode)
                {
                    isGhostMode = false;
                    Opacity = Math.Max(0.5, Math.Min(1.0, settings.Opacity));
                    PositionAboveTaskbar();
                }
                return;
            }

            try
            {
                IntPtr hWnd = GetForegroundWindow();
                // Ticks are skipped when there is no foreground window or the pill itself has
                // focus, so clicking the pill does not count as a change.
                if (hWnd == IntPtr.Zero || hWnd == this.Handle) return;

                WINDOWPLACEMENT placement = new WINDOWPLACEMENT();
                placement.length = Marshal.SizeOf<WINDOWPLACEMENT>(placement);
                if (GetWindowPlacement(hWnd, ref placement))
                {
                    bool isMax = (placement.showCmd == SW_SHOWMAXIMIZED);
                    // Only a change of maximized state triggers work, so the pill is not moved
                    // again on every tick.
                    if (isMax != isGhostMode)
                    {
                        isGhostMode = isMax;
                        // When ghost mode starts while the pointer is over the pill, only the flag
                        // changes; Widget_MouseLeave later applies the 0.35 opacity.
                        if (isGhostMode && !isMouseOver)
                        {
                            Opacity = 0.35;
                            PositionAboveTaskbar();
                        }
                        else if (!isGhostMode)
                        {
                            Opacity = Math.Max(0.5, Math.Min(1.0, settings.Opacity));
                            PositionAboveTaskbar();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Arms a drag only for the left button on an unlocked pill and records where it began.
        /// </summary>
        private void Form_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && !settings.PillIsLocked)
            {
                isLeftMouseDown = true;
                dragStartScreenPoint = Control.MousePosition;
            }
        }

        private void Form_MouseMove(object? sender, MouseEventArgs e)
        {
            if (!isLeftMouseDown || settings.PillIsLocked) return;

            // The left button is no longer down though no MouseUp arrived, so the drag is
            // disarmed.
            if (e.Button != MouseButtons.Left)
            {
                isLeftMouseDown = false;
                return;
            }

            Point currentPos = Control.MousePosition;
            int dx = Math.Abs(currentPos.X - dragStartScreenPoint.X);
            int dy = Math.Abs(currentPos.Y - dragStartScreenPoint.Y);

            // The 4-pixel threshold lets clicks with slight jitter still reach the Click and
            // DoubleClick handlers: a move of 3 px right and 2 px down stays a click, while 5 px
            // on either axis starts a drag.
            if (dx > 4 || dy > 4)
            {
                // Drag crossed threshold -> hand over to standard OS drag (edge to edge)
                isLeftMouseDown = false;
                ReleaseCapture();
                // SendMessage returns only after the system move loop ends, so Location below
                // holds the position where the pill was dropped.
                SendMessage(Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);

                // Save position after drag completes if not in ghost parking mode
                if (!isGhostMode)
                {
                    // Not done in ghost mode, so a position dragged while faded is not kept.
                    settings.PillCustomX = Location.X;
                    settings.PillCustomY = Location.Y;
                    settings.Save();
                }
            }
        }

        private void Form_MouseUp(object? sender, MouseEventArgs e)
        {
            isLeftMouseDown = false;
        }

        /// <summary>
        /// Repositions after re-rendering because the new mode changes Width, and the default x
        /// depends on it.
        /// </summary>
        public void ChangeMode(string mode)
        {
            settings.TrayBannerMode = mode;
            settings.Save();
            UpdateBannerDisplay();
            PositionAboveTaskbar();
        }

        /// <summary>
        /// Converts the new date and re-renders, but does not reposition, so a change in width
        /// keeps the left edge in place.
        /// </summary>
        public void RefreshDate(DateTime dt)
        {
            currentAdDate = dt;
            currentBsDate = Common.NepaliCalendar.AdToBs(dt);
            UpdateBannerDisplay();
        }

        /// <summary>
        /// Builds the Nepali date parts and holiday status, composes the text for the current mode,
        /// then recolors, resizes, sets opacity and rebuilds the rounded region.
        /// </summary>
        private void UpdateBannerDisplay()
        {
            string yearNe = Common.NepaliCalendar.ToNepaliDigits(currentBsDate.Year);
            // Month is 1-based, so it is reduced by one to index the name array.
            string monthNe = Common.NepaliCalendar.MonthNamesNe[currentBsDate.Month - 1];
            string dayNe = Common.NepaliCalendar.ToNepaliDigits(currentBsDate.Day);
            // Indexed by the DayOfWeek value, where Sunday is 0.
            string wdayNe = Common.NepaliCalendar.DayNamesNe[(int)currentBsDate.DayOfWeek];

            Common.NepaliCalendar.GetTithiInfo(currentAdDate, out string tithiNe, out string pakshaNe);

            bool isPublicHoliday = Common.NepaliCalendar.IsPublicHoliday(currentBsDate.Month, currentBsDate.Day);
            bool isSaturday = currentBsDate.DayOfWeek == DayOfWeek.Saturday;
            bool isSunday = currentBsDate.DayOfWeek == DayOfWeek.Sunday;
            // Saturday is always a holiday, Sunday only in "5day" mode, and public holidays are
            // looked up by BS month and day.
            bool workweekHoliday = (settings.WorkweekMode == "5day") ? isSunday : false;
            bool isAnyHoliday = isPublicHoliday || isSaturday || workweekHoliday;

            picNepalFlag.Visible = settings.PillShowFlag;

            // Build text based on mode & toggles
            string mode = settings.TrayBannerMode ?? "CompactPill";
            string displayText = "";

            if (mode == "MinimalBadge")
            {
                // e.g. "१८ कार्तिक"
                displayText = $"{dayNe} {monthNe}";
                if (settings.PillShowDayOfWeek)
                {
                    displayText += $", {wdayNe}";
                }
                if (settings.PillShowHoliday && isAnyHoliday)
                {
                    displayText += " 🔴";
                }
            }
            else if (mode == "FullStrip")
            {
                // e.g. "१८ कार्तिक २०८३ | मंगलबार | शुक्ल पक्ष अमावस्या | 🎉 बिदा"
                displayText = $"{dayNe} {monthNe} {yearNe}";
                if (settings.PillShowDayOfWeek)
                {
                    displayText += $" | {wdayNe}";
                }
                if (settings.PillShowTithi)
                {
                    displayText += $" | {tithiNe} {pakshaNe}";
                }
                if (settings.PillShowHoliday)
                {
                    // Unlike the other modes, FullStrip shows the holiday state on ordinary days
                    // too when the toggle is on.
                    displayText += isAnyHoliday ? " | 🎉 बिदा" : " | बिदा छैन";
                }
            }
            else
            {
                // CompactPill (recommended pill layout)
                // e.g. "१८ कार्तिक, मंगलबार (शुक्ल पक्ष)"
                displayText = $"{dayNe} {monthNe}";
                if (settings.PillShowDayOfWeek)
                {
                    displayText += $", {wdayNe}";
                }
                if (settings.PillShowTithi)
                {
                    // The compact layout adds only the paksha, not the tithi.
                    displayText += $" ({pakshaNe})";
                }
                if (settings.PillShowHoliday && isAnyHoliday)
                {
                    displayText += " (बिदा)";
                }
            }

            lblDateText.Text = displayText;
            // The text turns red on any holiday, even when the holiday indicator is hidden.
            lblDateText.ForeColor = isAnyHoliday ? Color.FromArgb(200, 16, 46) : Color.FromArgb(15, 23, 42);

            // Dynamic layout sizing
            int labelX = settings.PillShowFlag ? 30 : 10;
            lblDateText.Location = new Point(labelX, 6);
            if (settings.PillShowFlag)
            {
                picNepalFlag.Location = new Point(8, 4);
            }

            // Width is the label start plus the text width plus 14 px padding, with a minimum of
            // 110: with the flag and 120 px of text it is 164, while 50 px of text without the
            // flag gives 74, raised to 110. Height is fixed at 30.
            int textW = TextRenderer.MeasureText(displayText, lblDateText.Font).Width;
            int neededW = labelX + textW + 14;
            int newWidth = Math.Max(110, neededW);

            Size = new Size(newWidth, 30);

            // Layered Window transparency configuration
            if (isGhostMode && settings.AutoDodgeMaximized && !isMouseOver)
            {
                Opacity = 0.35;
            }
            else
            {
                Opacity = Math.Max(0.5, Math.Min(1.0, settings.Opacity));
            }

            // Ultra-modern pill rounded region
            try
            {
                // The region is rebuilt on every call because the size can change. Region.FromHrgn
                // builds its own region, so the GDI handle is deleted right away and the previous
                // Region is disposed after being replaced.
                IntPtr hRgn = CreateRoundRectRgn(0, 0, Width, Height, 14, 14);
                var oldRgn = Region;
                Region = Region.FromHrgn(hRgn);
                DeleteObject(hRgn);
                if (oldRgn != null) oldRgn.Dispose();
            }
            catch { }

            Invalidate();
        }

        /// <summary>
        /// Fills a vertical gradient, draws a border that darkens on hover and adds a highlight
        /// line near the top; the rounded region clips the square corners.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // 1. Glass background fill (Super clean white frosted aero)
            using (LinearGradientBrush lgb = new LinearGradientBrush(
                new Rectangle(0, 0, Width, Height),
                Color.FromArgb(248, 255, 255, 255), // Ultra clean crisp white
                Color.FromArgb(235, 248, 250, 252), // Soft cool light grey-white gradient
                LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(lgb, 0, 0, Width, Height);
            }

            // 2. Slightly darker border on hover
            Color borderCol = isMouseOver ? Color.FromArgb(148, 163, 184) : Color.FromArgb(203, 213, 225);
            using (Pen pen = new Pen(borderCol, 1f))
            {
                // Width - 1 and Height - 1 keep the right and bottom edges of the border inside
                // the client area.
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
            
            // 3. Top specular highlight (Clean white edge highlight)
            using (Pen highlightPen = new Pen(Color.FromArgb(180, 255, 255, 255), 1f))
            {
                e.Graphics.DrawLine(highlightPen, 2, 1, Width - 3, 1);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Repositions once the form is first shown.
            PositionAboveTaskbar();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the pill; other close reasons, such as application exit or
            // shutdown, close it normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            else
            {
                base.OnFormClosing(e);
            }
        }

        /// <summary>
        /// The pill, taken as at least 40x20, must overlap one screen's working area by at least
        /// 40x20. On a single 1920-wide screen, a 164-wide pill at x 1900 overlaps by only 20 px
        /// and is rejected.
        /// </summary>
        private bool IsPositionOnAnyScreen(int x, int y)
        {
            Rectangle pill = new Rectangle(x, y, Math.Max(40, Width), Math.Max(20, Height));
            foreach (var screen in Screen.AllScreens)
            {
                var inter = Rectangle.Intersect(screen.WorkingArea, pill);
                if (inter.Width >= 40 && inter.Height >= 20)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A saved position is used only outside ghost mode and only while it is on a screen.
        /// Otherwise the pill goes 10 px from the right edge of the primary working area and 6 px
        /// above its bottom, or 1 px in ghost mode: with a 1920x1040 area and a 164x30 pill this
        /// gives (1746, 1004), or y 1009 in ghost mode.
        /// </summary>
        public void PositionAboveTaskbar()
        {
            if (settings.PillCustomX >= 0 && settings.PillCustomY >= 0 && !isGhostMode)
            {
                if (IsPositionOnAnyScreen(settings.PillCustomX, settings.PillCustomY))
                {
                    Location = new Point(settings.PillCustomX, settings.PillCustomY);
                    return;
                }
                // An off-screen saved position is cleared and saved, so later calls go straight to
                // the default corner.
                settings.PillCustomX = -1;
                settings.PillCustomY = -1;
                settings.Save();
            }

            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            int x = workingArea.Right - Width - 10;
            int gap = isGhostMode ? 1 : 6;
            int y = workingArea.Bottom - Height - gap;
            Location = new Point(x, y);
        }
    }
}
