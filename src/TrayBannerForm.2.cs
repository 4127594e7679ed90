using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvriNix.Desktop.Common;

namespace EvriNix.Desktop.Patro
{
    public class TrayBannerForm : Form
    {
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;
        private const int SW_SHOWMAXIMIZED = 3;

        private AppSettings settings;
        private Action onOpenGadget;
        private Action onOpenConverter;
        private Action onOpenSettings;
        private Action onExit;

        private PictureBox picNepalFlag;
        private Label lblDateText;
        private ContextMenuStrip contextMenu;
        private System.Windows.Forms.Timer collisionTimer;
        private DateTime currentAdDate;
        private BsDate currentBsDate;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public System.Drawing.Point ptMinPosition;
            public System.Drawing.Point ptMaxPosition;
            public System.Drawing.Rectangle rcNormalPosition;
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        private bool isGhostMode = false;
        private bool isMouseOver = false;

        public TrayBannerForm(AppSettings appSettings, Action openGadget, Action openConverter, Action openSettings, Action exitApp)
        {
            settings = appSettings;
            onOpenGadget = openGadget;
            onOpenConverter = openConverter;
            onOpenSettings = openSettings;
            onExit = exitApp;

            // The BS date is derived once here. Later changes come only through RefreshDate.
            currentAdDate = DateTime.Now;
            currentBsDate = NepaliCalendar.AdToBs(currentAdDate);

            // The controls must exist before UpdateBannerDisplay sets their text and sizes the
            // form. Sizing must come before PositionAboveTaskbar, which uses Width and Height.
            InitializeComponent();
            UpdateBannerDisplay();
            PositionAboveTaskbar();

            // Timer that watches for maximized foreground windows
            collisionTimer = new System.Windows.Forms.Timer { Interval = 900 };
            collisionTimer.Tick += CollisionTimer_Tick;
            collisionTimer.Start();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Apply acrylic glass blur behind the widget
            AcrylicHelper.EnableGlassmorphism(this, Color.FromArgb(235, 255, 255, 255), false);
        }

        private void InitializeComponent()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.DoubleBuffered = true; // Zero-flicker smooth transitions
            this.BackColor = Color.FromArgb(248, 250, 252); // Core fallback background
            this.ForeColor = Color.FromArgb(15, 23, 42); // Crisp slate text
            this.Opacity = 0.96; // Premium crisp translucent glass
            this.Cursor = Cursors.Hand;

            // Context Menu
            contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add("📅 सजिलो पात्रो खोल्नुहोस्", null, (s, e) => onOpenGadget());
            contextMenu.Items.Add("⚡ मिति रूपान्तरक (Win + Shift + D)", null, (s, e) => onOpenConverter());
            contextMenu.Items.Add(new ToolStripSeparator());
            var modeMenu = new ToolStripMenuItem("विजेट ढाँचा (Widget Display)");
            modeMenu.DropDownItems.AddRange(new ToolStripItem[] {
                new ToolStripMenuItem("कम्प्याक्ट पिल (१८ कार्तिक, मंगलबार)", null, (s,e) => ChangeMode("CompactPill")),
                new ToolStripMenuItem("मिनिमल मिति (१८ कार्तिक)", null, (s,e) => ChangeMode("MinimalBadge")),
                new ToolStripMenuItem("विस्तृत स्ट्रिप (विस्तृत जानकारी)", null, (s,e) => ChangeMode("FullStrip"))
            });
            contextMenu.Items.Add(modeMenu);
            var workMenu = new ToolStripMenuItem("कार्यतालिका बिदा प्रणाली (Workweek)");
            workMenu.DropDownItems.AddRange(new ToolStripItem[] {
                new ToolStripMenuItem("५-दिने हप्ता (शनि र आइतबार बिदा)", null, (s,e) => { settings.WorkweekMode = "5day"; settings.Save(); UpdateBannerDisplay(); }),
                new ToolStripMenuItem("६-दिने हप्ता (शनिबार मात्र बिदा)", null, (s,e) => { settings.WorkweekMode = "6day"; settings.Save(); UpdateBannerDisplay(); })
            });
            contextMenu.Items.Add(workMenu);
            contextMenu.Items.Add("📍 पूर्वनिर्धारित स्थानमा टाँस्नुहोस् (Reset to Taskbar)", null, (s, e) => { 
                settings.PillCustomX = -1; 
                settings.PillCustomY = -1; 
                settings.Save(); 
                PositionAboveTaskbar(); 
            });

            var mLock = new ToolStripMenuItem("🔒 स्थान लक गर्नुहोस् (Lock Position)");
            mLock.Checked = settings.PillIsLocked;
            mLock.Click += (s, e) => {
                settings.PillIsLocked = !settings.PillIsLocked;
                mLock.Checked = settings.PillIsLocked;
                settings.Save();
            };
            contextMenu.Items.Add(mLock);

            // Display Elements Submenu
            var elementsMenu = new ToolStripMenuItem("🧩 विजेट विवरणहरू (Display Elements)");
            var mElFlag = new ToolStripMenuItem("🇳🇵 नेपालको झण्डा", null, (s, e) => { settings.PillShowFlag = !settings.PillShowFlag; settings.Save(); UpdateBannerDisplay(); }) { Checked = settings.PillShowFlag };
            var mElTithi = new ToolStripMenuItem("📅 तिथि तथा पक्ष", null, (s, e) => { settings.PillShowTithi = !settings.PillShowTithi; settings.Save(); UpdateBannerDisplay(); }) { Checked = settings.PillShowTithi };
            var mElWeekday = new ToolStripMenuItem("⏱️ बार (Day of Week)", null, (s, e) => { settings.PillShowDayOfWeek = !settings.PillShowDayOfWeek; settings.Save(); UpdateBannerDisplay(); }) { Checked = settings.PillShowDayOfWeek };
            var mElHoliday = new ToolStripMenuItem("🔴 बिदा सूचक (Holiday Badge)", null, (s, e) => { settings.PillShowHoliday = !settings.PillShowHoliday; settings.Save(); UpdateBannerDisplay(); }) { Checked = settings.PillShowHoliday };
            elementsMenu.DropDownItems.AddRange(new ToolStripItem[] { mElFlag, mElTithi, mElWeekday, mElHoliday });
            contextMenu.Items.Add(elementsMenu);

            contextMenu.Items.Add("🔄 अनलाइन सिङ्क तथा अपडेट जाँच", null, (s, e) => {
                HolidaySyncService.InitializeAndSyncAsync(() =>
                {
                    this.BeginInvoke(new Action(() =>
                    {
                        UpdateBannerDisplay();
                        if (HolidaySyncService.HasBinaryUpdate)
                        {
                            var result = MessageBox.Show(
                                $"सजिलो पात्रोको नयाँ संस्करण {HolidaySyncService.LatestVersion} उपलब्ध छ!\n\n" +
                                $"{HolidaySyncService.ReleaseNotes}\n\n" +
                                $"के तपाईं अहिले डाउनलोड गरी अपडेट गर्न चाहनुहुन्छ?",
                                "अपडेट उपलब्ध छ",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Information
                            );

                            if (result == DialogResult.Yes)
                            {
                                HolidaySyncService.DownloadAndExecuteUpdate((success, msg) =>
                                {
                                    if (!success)
                                    {
                                        if (!this.IsDisposed)
                                        {
                                            try
                                            {
                                                this.BeginInvoke(new Action(() =>
                                                    MessageBox.Show($"अपडेट डाउनलोड गर्न असफल भयो: {msg ?? "अज्ञात त्रुटि"}", "अपडेट त्रुटि", MessageBoxButtons.OK, MessageBoxIcon.Error)
                                                ));
                                            }
                                            catch { }
                                        }
                                    }
                                });
                            }
                        }
                        else
                        {
                            MessageBox.Show("सजिलो पात्रो पूर्ण रूपमा अद्यावधिक छ। सार्वजनिक बिदाहरू सिङ्क भए।",
                                "सिङ्क सम्पन्न", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }));
                });
            });

            var mStartup = new ToolStripMenuItem("विन्डोज सुरु हुँदा आफै खुल्ने (Startup)");
            mStartup.Checked = settings.RunOnStartup;
            mStartup.Click += (s, e) => { 
                settings.RunOnStartup = !settings.RunOnStartup; 
                mStartup.Checked = settings.RunOnStartup;
                settings.Save();
            };
            contextMenu.Items.Add(mStartup);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("👁️ विजेट लुकाउनुहोस् (Hide Widget)", null, (s, e) => { this.Hide(); settings.ShowTrayBanner = false; settings.Save(); });
            contextMenu.Items.Add("⚙️ एप सेटिङ्स तथा अनइन्स्टल", null, (s, e) => onOpenSettings());
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("❌ बन्द गर्नुहोस् (Exit)", null, (s, e) => onExit());
            this.ContextMenuStrip = contextMenu;

            // Flag Picture Box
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
            picNepalFlag.MouseDown += Form_MouseDown;
            picNepalFlag.MouseEnter += Widget_MouseEnter;
            picNepalFlag.MouseLeave += Widget_MouseLeave;

            // Main Text Label
            lblDateText = new Label
            {
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(30, 6),
                AutoSize = true,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            lblDateText.Click += (s, e) => onOpenGadget();
            lblDateText.DoubleClick += (s, e) => onOpenConverter();
            lblDateText.MouseDown += Form_MouseDown;
            lblDateText.MouseEnter += Widget_MouseEnter;
            lblDateText.MouseLeave += Widget_MouseLeave;

            this.Controls.Add(picNepalFlag);
            this.Controls.Add(lblDateText);
            this.MouseDown += Form_MouseDown;
            this.MouseEnter += Widget_MouseEnter;
            this.MouseLeave += Widget_MouseLeave;
        }

        private void Widget_MouseEnter(object sender, EventArgs e)
        {
            isMouseOver = true;
            // Hover adds 0.05 to the configured opacity, capped at 1.0. For example, 0.9 becomes
            // 0.95.
            this.Opacity = Math.Min(1.0, settings.Opacity + 0.05);
            this.Invalidate();
        }

        private void Widget_MouseLeave(object sender, EventArgs e)
        {
            isMouseOver = false;
            if (isGhostMode && settings.AutoDodgeMaximized)
            {
                this.Opacity = 0.35;
            }
            else
            {
                // Configured opacity is clamped to 0.5–1.0, so a stored value of 0.2 still shows
                // at 0.5.
                this.Opacity = Math.Max(0.5, Math.Min(1.0, settings.Opacity));
            }
            this.Invalidate();
        }

        private void CollisionTimer_Tick(object sender, EventArgs e)
        {
            // When dodging is turned off while ghosted, the normal opacity and position are
            // restored once, then checking stops.
            if (!settings.AutoDodgeMaximized)
            {
                if (isGhostMode)
                {
                    isGhostMode = false;
                    this.Opacity = Math.Max(0.5, Math.Min(1.0, settings.Opacity));
                    PositionAboveTaskbar();
                }
                return;
            }

            // Check for a maximized window in foreground
            try
            {
                IntPtr hWndFore = GetForegroundWindow();
                // The pill's own handle is skipped, so focusing the pill never counts as a
                // maximized window and never toggles ghost mode.
                if (hWndFore == IntPtr.Zero || hWndFore == this.Handle) return;

                WINDOWPLACEMENT placement = new WINDOWPLACEMENT();
                // GetWindowPlacement requires the length field to hold the struct size before the
                // call. If it does not, the call can fail and the tick does nothing.
                placement.length = Marshal.SizeOf(placement);
                if (GetWindowPlacement(hWndFore, ref placement))
                {
                    bool isMaximized = (placement.showCmd == SW_SHOWMAXIMIZED);
                    // State changes only on a transition, so the opacity and position are not
                    // rewritten every 900 ms.
                    if (isMaximized != isGhostMode)
                    {
                        isGhostMode = isMaximized;
                        // While the mouse is over the pill, entering ghost mode keeps hover
                        // opacity. MouseLeave applies the 0.35 fade later.
                        if (isGhostMode && !isMouseOver)
                        {
                            this.Opacity = 0.35;
                            PositionAboveTaskbar();
                        }
                        else if (!isGhostMode)
                        {
                            this.Opacity = Math.Max(0.5, Math.Min(1.0, settings.Opacity));
                            PositionAboveTaskbar();
                        }
                    }
                }
            }
            catch { }
        }

        private void Form_MouseDown(object sender, MouseEventArgs e)
        {
            if (settings.PillIsLocked) return;
            if (e.Button == MouseButtons.Left)
            {
                // Releasing the mouse capture and sending a non-client left-button-down on the
                // caption makes Windows run its own drag loop. The form has no border or title
                // bar, so this is the only way it can be moved. When locked, the early return
                // leaves clicks to the Click handlers.
                ReleaseCapture();
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        public void ChangeMode(string mode)
        {
            settings.TrayBannerMode = mode;
            settings.Save();
            UpdateBannerDisplay();
            PositionAboveTaskbar();
        }

        public void RefreshDate(DateTime dt)
        {
            currentAdDate = dt;
            currentBsDate = NepaliCalendar.AdToBs(dt);
            UpdateBannerDisplay();
        }

        private void UpdateBannerDisplay()
        {
            string yrNe = NepaliCalendar.ToNepaliDigits(currentBsDate.Year);
            // The month is 1-based, so it is shifted to index MonthNamesNe.
            string moNe = NepaliCalendar.MonthNamesNe[currentBsDate.Month - 1];
            string dayNe = NepaliCalendar.ToNepaliDigits(currentBsDate.Day);
            string weekNe = NepaliCalendar.DayNamesNe[(int)currentBsDate.DayOfWeek];

            string tithiNe, paksha;
            NepaliCalendar.GetTithiInfo(currentAdDate, out tithiNe, out paksha);

            bool isHoliday = NepaliCalendar.IsPublicHoliday(currentBsDate.Month, currentBsDate.Day);
            bool isSaturday = (currentBsDate.DayOfWeek == DayOfWeek.Saturday);
            // Sunday counts as a day off only in the "5day" workweek. Saturday is always a day
            // off.
            bool isSunday5Day = (settings.WorkweekMode == "5day" && currentBsDate.DayOfWeek == DayOfWeek.Sunday);
            bool isHolidayOrWkend = (isHoliday || isSaturday || isSunday5Day);

            picNepalFlag.Visible = settings.PillShowFlag;

            // A null mode falls back to CompactPill, and so does any unknown string, through the
            // final else.
            string mode = settings.TrayBannerMode ?? "CompactPill";
            string displayText = "";

            if (mode == "MinimalBadge")
            {
                displayText = $"{dayNe} {moNe}";
                if (settings.PillShowDayOfWeek) displayText += $", {weekNe}";
                if (settings.PillShowHoliday && isHolidayOrWkend) displayText += " \ud83d\udd34"; // 🔴
            }
            else if (mode == "FullStrip")
            {
                displayText = $"{dayNe} {moNe} {yrNe}";
                if (settings.PillShowDayOfWeek) displayText += $" | {weekNe}";
                if (settings.PillShowTithi) displayText += $" | {tithiNe} {paksha}";
                if (settings.PillShowHoliday) displayText += isHolidayOrWkend ? " | \ud83c\udf89 बिदा" : " | बिदा छैन";
            }
            else // CompactPill (Default)
            {
                displayText = $"{dayNe} {moNe}";
                if (settings.PillShowDayOfWeek) displayText += $", {weekNe}";
                if (settings.PillShowTithi) displayText += $" ({paksha})";
                if (settings.PillShowHoliday && isHolidayOrWkend) displayText += " (बिदा)";
            }

            lblDateText.Text = displayText;
            lblDateText.ForeColor = isHolidayOrWkend ? Color.FromArgb(200, 16, 46) : Color.FromArgb(15, 23, 42);

            int textX = settings.PillShowFlag ? 30 : 10;
            lblDateText.Location = new Point(textX, 6);
            if (settings.PillShowFlag)
            {
                picNepalFlag.Location = new Point(8, 4);
            }

            // Dynamic auto-fitting width based on actual text measurements
            int textWidth = TextRenderer.MeasureText(displayText, lblDateText.Font).Width;
            // The width is the text start, plus the measured text, plus 14 px of right padding,
            // with a floor of 110 px. For example, 30 + 120 + 14 = 164. This must run before the
            // region is rebuilt, because the region uses the new Width and Height.
            int neededWidth = textX + textWidth + 14;
            int pillWidth = Math.Max(110, neededWidth);
            this.Size = new Size(pillWidth, 30);

            // This repeats the timer's opacity rule, so refreshing the text keeps the faded look
            // while ghosted.
            this.Opacity = (isGhostMode && settings.AutoDodgeMaximized && !isMouseOver) ? 0.35 : Math.Max(0.5, Math.Min(1.0, settings.Opacity));

            // Apply rounded corner pill gadget shape dynamically
            try
            {
                // CreateRoundRectRgn returns a GDI handle. Region.FromHrgn copies it, so the
                // handle is deleted right after. The previous Region is disposed only after the
                // new one is assigned, so the form is never left without a region.
                IntPtr hrgn = CreateRoundRectRgn(0, 0, this.Width, this.Height, 14, 14);
                Region rg = this.Region;
                this.Region = Region.FromHrgn(hrgn);
                DeleteObject(hrgn);
                if (rg != null) rg.Dispose();
            }
            catch { }

            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // 1. Draw frosted light glass background
            using (var bgBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, this.Width, this.Height),
                Color.FromArgb(248, 255, 255, 255),
                Color.FromArgb(235, 248, 250, 252),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(bgBrush, 0, 0, this.Width, this.Height);
            }

            // 2. Premium pill border frame
            Color borderColor = isMouseOver ? Color.FromArgb(148, 163, 184) : Color.FromArgb(203, 213, 225);
            using (var borderPen = new Pen(borderColor, 1.0f))
            {
                // The width and height are reduced by 1 because DrawRectangle draws one pixel past
                // the given size.
                e.Graphics.DrawRectangle(borderPen, 0, 0, this.Width - 1, this.Height - 1);
            }

            // 3. Crisp white inner highlight line for glassy look
            using (var innerPen = new Pen(Color.FromArgb(180, 255, 255, 255), 1.0f))
            {
                e.Graphics.DrawLine(innerPen, 2, 1, this.Width - 3, 1);
            }
        }

        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            // Save position dynamically if it has been moved (dragged)
            if (!isGhostMode && this.Visible && this.Location.X > 0 && this.Location.Y > 0)
            {
                var screen = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                int defaultX = screen.Right - this.Width - 10;
                int defaultY = screen.Bottom - this.Height - 6;
                
                // The form counts as custom-placed only when it is more than 20 px from the
                // default spot on either axis. For example, a working area with Right 1920, Bottom
                // 1040 and a 30 px tall, 150 px wide pill gives a default of (1760, 1004). A drop
                // at (1770, 1000) is not saved.
                if (Math.Abs(this.Location.X - defaultX) > 20 || Math.Abs(this.Location.Y - defaultY) > 20)
                {
                    settings.PillCustomX = this.Location.X;
                    settings.PillCustomY = this.Location.Y;
                    settings.Save();
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Closing from the user hides the form instead of disposing it, so its callbacks
                // and timer stay usable. Other close reasons, such as application exit, close
                // normally.
                e.Cancel = true;
                this.Hide();
            }
            else
            {
                base.OnFormClosing(e);
            }
        }

        public void PositionAboveTaskbar()
        {
            // A custom spot needs both coordinates to be zero or more. The reset menu item writes
            // -1 to both to return to the taskbar default. In ghost mode the custom spot is
            // ignored so the pill drops to the taskbar corner.
            if (settings.PillCustomX >= 0 && settings.PillCustomY >= 0 && !isGhostMode)
            {
                this.Location = new Point(settings.PillCustomX, settings.PillCustomY);
            }
            else
            {
                var screen = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                int x = screen.Right - this.Width - 10;
                // In ghost mode the pill sits 1 px above the working-area bottom instead of 6,
                // keeping it tucked against the taskbar.
                int margin = isGhostMode ? 1 : 6;
                int y = screen.Bottom - this.Height - margin;
                this.Location = new Point(x, y);
            }
        }
    }

}
