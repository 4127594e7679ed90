/*
 * A borderless desktop gadget window shows today's Bikram Sambat date next to the Gregorian date,
 * with the tithi, season and any holiday, and can expand a month grid for browsing other BS
 * months. The constructor first reads the current date. It then builds every control in BuildUi,
 * fills the labels through UpdateDateDisplay and reapplies a saved wallpaper pin. That order
 * matters because the labels and the pin button exist only after BuildUi. The shared AppSettings
 * object is read and written in place and saved by ToggleDesktopPin and by the settings dialog.
 * The owner learns of changes through the two callbacks it passes in, and dragging and Z-order
 * changes go through Win32 calls on the form's handle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvriNix.Desktop.Common;

namespace EvriNix.Desktop.Patro
{
    /// <summary>
    /// A close by the user only hides this form, so the same instance can be shown again with
    /// ToggleShow; only other close reasons let it really close.
    /// </summary>
    public class GadgetForm : Form
    {
        // Windows native message constants to drag borderless windows
        private const int WM_NCLBUTTONDOWN = 0xA1;
        /// <summary>
        /// Sent as wParam with WM_NCLBUTTONDOWN, HT_CAPTION makes Windows treat a press as landing
        /// on a title bar, which starts the system move loop even though this form has no caption.
        /// </summary>
        private const int HT_CAPTION = 0x2;

        /// <summary>
        /// Called just before SendMessage in Header_MouseDown to release the mouse capture the
        /// clicked control takes on mouse down, so the synthesized caption press can drive the
        /// move.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        // Z-order API to keep the gadget at the wallpaper layer
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Win32 insert-after values for SetWindowPos: 1 places the window at the bottom of the
        /// Z-order, -2 places it above all non-topmost windows.
        /// </summary>
        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        /// <summary>
        /// ToggleDesktopPin combines these so SetWindowPos changes only the Z-order: the zero
        /// position and size arguments are ignored and the gadget is not activated.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// The owner's settings object, held by reference; the pin flag and dialog values are
        /// written straight into it and persisted through its Save method.
        /// </summary>
        private AppSettings settings;
        private Action onOpenConverter;
        /// <summary>
        /// Invoked once by the dialog's Save handler, after the new values are stored and the pin
        /// state is applied.
        /// </summary>
        private Action onSettingsChanged;

        /// <summary>
        /// Mirrors settings.PinToWallpaper after each ToggleDesktopPin call, and the pin button
        /// negates it to choose the next state. BuildUi reads it for the button's first colour
        /// while it is still false, because the constructor pins only after BuildUi.
        /// </summary>
        private bool isPinnedToDesktop = false;
        /// <summary>
        /// True while the month grid is visible; ToggleCalendarExpand flips it and
        /// RefreshHolidayDisplay uses it to skip redrawing a hidden grid.
        /// </summary>
        private bool isCalendarExpanded = false;
        /// <summary>
        /// Refreshed by UpdateDateDisplay; RenderMonthGrid compares the viewed month against
        /// currentBsDate to find today's cell.
        /// </summary>
        private DateTime currentAdDate;
        private BsDate currentBsDate;

        // Calendar View trackers
        private int viewYear;
        /// <summary>
        /// The BS month shown in the grid, kept apart from today's date: it is set to the current
        /// month only in the constructor and then moved by NavigateMonth, so later date refreshes
        /// do not reset a browsed month.
        /// </summary>
        private int viewMonth;

        private Panel headerPanel;
        private Label titleLabel;
        private Button btnSettings;
        private Button btnPin;
        private Button btnMinimize;
        private Button btnClose;

        private Panel cardPanel;
        private Label lblBsFullDate;
        private Label lblAdDate;
        private Label lblDayBig;
        private Label lblMonthYear;
        private Label lblTithi;
        private Label lblRituAndSun;
        private Label lblHolidayBanner;
        private Button btnOpenConverter;

        // Calendar controls
        private Button btnToggleCalendar;
        private Panel calendarContainer;
        private Label lblMonthNav;
        private Button btnPrevMonth;
        private Button btnNextMonth;
        private TableLayoutPanel gridCalendar;
        /// <summary>
        /// A single tooltip serves every holiday cell; RenderMonthGrid empties it before the old
        /// cells are disposed.
        /// </summary>
        private readonly ToolTip holidayToolTip = new ToolTip();

        private Panel footerPanel;
        private LinkLabel linkWeb;

        /// <summary>
        /// InitializeForm reads appSettings immediately, and both actions are called directly from
        /// click handlers.
        /// </summary>
        public GadgetForm(AppSettings appSettings, Action openConverter, Action settingsChanged)
        {
            settings = appSettings;
            onOpenConverter = openConverter;
            onSettingsChanged = settingsChanged;

            // The date is captured here for the first layout; UpdateDateDisplay takes today's date
            // again on each call, so the 60-second refresh rolls over at midnight.
            currentAdDate = DateTime.Now;
            // Converted once here so that the grid's viewed year and month start on the current BS
            // month.
            currentBsDate = NepaliCalendar.AdToBs(currentAdDate);
            viewYear = currentBsDate.Year;
            viewMonth = currentBsDate.Month;

            // BuildUi must run before UpdateDateDisplay and ToggleDesktopPin, since they write to
            // labels and to btnPin that exist only after it.
            InitializeForm();
            BuildUi();
            UpdateDateDisplay();

            // Reapplies a saved pin. Reading Handle inside ToggleDesktopPin creates the window
            // handle if the form has not yet been shown, and the setting is saved again with the
            // same value.
            if (settings.PinToWallpaper)
            {
                ToggleDesktopPin(true);
            }
        }

        private void InitializeForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            // With a manual start position, the location below puts the 340-pixel-wide window 20
            // pixels from the working area's right edge: a right edge at 1920 gives x = 1560 and a
            // window ending at 1900.
            this.StartPosition = FormStartPosition.Manual;
            // Collapsed size, positioned on the top-right corner of the screen
            this.Location = new Point(Screen.PrimaryScreen.WorkingArea.Right - 360, 45);
            // 410 is the collapsed height; ToggleCalendarExpand switches between this and 640.
            this.Size = new Size(340, 410);
            this.BackColor = Color.FromArgb(15, 23, 42); // Sleek dark navy base
            this.ForeColor = Color.FromArgb(248, 250, 252);
            this.DoubleBuffered = true;
            // The form is kept off the taskbar; after Hide it comes back through ToggleShow.
            this.ShowInTaskbar = false;

            // Draw a gilded border around the gadget
            this.Opacity = settings.Opacity > 0.5 ? settings.Opacity : 0.96;
            // The opacity above uses a saved value only when it exceeds 0.5, so 0.8 is kept while
            // 0.5 or 0.3 becomes 0.96. The border is drawn to Width - 1 and Height - 1 so the
            // outline stays inside the client area, and the pen is created and disposed on every
            // paint.
            this.Paint += (s, e) =>
            {
                using (Pen goldBorderPen = new Pen(Color.FromArgb(245, 158, 11), 1.5f))
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.DrawRectangle(goldBorderPen, 0, 0, this.Width - 1, this.Height - 1);
                }
            };
        }

        /// <summary>
        /// The base call runs first so the handle exists. The translucent effect is then applied on
        /// each handle creation, so a recreated handle gets it again.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            AcrylicHelper.EnableGlassmorphism(this, Color.FromArgb(210, 15, 23, 42), false);
        }

        /// <summary>
        /// Re-reads today's date and all labels, and rebuilds the grid only while it is shown. A
        /// collapsed grid is rendered anyway on the next expand.
        /// </summary>
        public void RefreshHolidayDisplay()
        {
            UpdateDateDisplay();
            if (isCalendarExpanded)
            {
                RenderMonthGrid();
            }
        }

        /// <summary>
        /// A user close, such as the close box or Alt+F4, is cancelled and only hides the form.
        /// Other reasons, such as application exit or system shutdown, go on to the base handler
        /// and really close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
            else
            {
                base.OnFormClosing(e);
            }
        }

        /// <summary>
        /// A visible, non-minimized gadget is hidden. A hidden or minimized one is shown, restored
        /// to Normal, raised and activated. After disposal the call does nothing.
        /// </summary>
        public void ToggleShow()
        {
            if (this.IsDisposed) return;

            if (this.Visible && this.WindowState != FormWindowState.Minimized)
            {
                this.Hide();
            }
            else
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.BringToFront();
                this.Activate();
            }
        }

        /// <summary>
        /// Header and footer are docked to the top and bottom, while the card and calendar
        /// container use fixed pixel positions between them. Each section gets its child controls
        /// first and is then added to the form.
        /// </summary>
        private void BuildUi()
        {
            this.Controls.Clear();

            // === TOP HEADER (DRAGABLE) ===
            headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 38,
                BackColor = Color.FromArgb(30, 41, 59)
            };
            // The header panel, flag and title all route MouseDown to Header_MouseDown, so most of
            // the header drags the window. The buttons are not wired to it, so their clicks still
            // work.
            headerPanel.MouseDown += Header_MouseDown;

            // Nepal flag icon inside the header
            var flagMicro = new PictureBox
            {
                Size = new Size(18, 22),
                Location = new Point(10, 8),
                Image = NepalFlagRenderer.GetFlagBitmap(22),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            flagMicro.MouseDown += Header_MouseDown;

            titleLabel = new Label
            {
                Text = "सजिलो पात्रो (IxviVel)",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 158, 11),
                Location = new Point(34, 9),
                AutoSize = true
            };
            titleLabel.MouseDown += Header_MouseDown;

            headerPanel.Controls.Add(flagMicro);

            btnSettings = new Button
            {
                Text = "⚙️",
                Size = new Size(24, 24),
                Location = new Point(230, 7),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btnSettings.FlatAppearance.BorderSize = 0;
            btnSettings.Click += (s, e) => OpenSettingsDialog();

            btnPin = new Button
            {
                Text = "📌",
                Size = new Size(24, 24),
                Location = new Point(257, 7),
                FlatStyle = FlatStyle.Flat,
                ForeColor = isPinnedToDesktop ? Color.FromArgb(245, 158, 11) : Color.White,
                Cursor = Cursors.Hand
            };
            btnPin.FlatAppearance.BorderSize = 0;
            // Each click passes the negation of the current state, so the pin flips, and
            // ToggleDesktopPin also saves the new setting.
            btnPin.Click += (s, e) => ToggleDesktopPin(!isPinnedToDesktop);

            btnMinimize = new Button
            {
                Text = "—",
                Size = new Size(24, 24),
                Location = new Point(284, 7),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btnMinimize.FlatAppearance.BorderSize = 0;
            // Minimize and close both only hide the form, matching a user close in OnFormClosing.
            btnMinimize.Click += (s, e) => this.Hide();

            btnClose = new Button
            {
                Text = "✕",
                Size = new Size(24, 24),
                Location = new Point(310, 7),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(239, 68, 68),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => this.Hide();

            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(btnSettings);
            headerPanel.Controls.Add(btnPin);
            headerPanel.Controls.Add(btnMinimize);
            headerPanel.Controls.Add(btnClose);
            this.Controls.Add(headerPanel);

            // === MAIN CARD CONTENT ===
            cardPanel = new Panel
            {
                Location = new Point(12, 46),
                Size = new Size(316, 315),
                BackColor = Color.FromArgb(30, 41, 59),
                BorderStyle = BorderStyle.None
            };

            // The placeholder stays only until the constructor calls UpdateDateDisplay. The labels
            // that follow get text from the constructor's date, and UpdateDateDisplay later
            // rewrites them with the same formats.
            lblBsFullDate = new Label
            {
                Text = "...",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(248, 250, 252),
                Location = new Point(8, 8),
                Size = new Size(300, 26),
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblAdDate = new Label
            {
                Text = currentAdDate.ToString("dddd, dd MMMM yyyy"),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(8, 34),
                Size = new Size(300, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblDayBig = new Label
            {
                Text = NepaliCalendar.ToNepaliDigits(currentBsDate.Day),
                Font = new Font("Segoe UI", 48f, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 158, 11),
                Location = new Point(80, 52),
                Size = new Size(156, 76),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // MonthNamesNe is zero-based, so BS month 1 reads index 0.
            lblMonthYear = new Label
            {
                Text = $"{NepaliCalendar.MonthNamesNe[currentBsDate.Month - 1]} {NepaliCalendar.ToNepaliDigits(currentBsDate.Year)}",
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(226, 232, 240),
                Location = new Point(8, 130),
                Size = new Size(300, 22),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // The tithi and paksha come from the Gregorian date, returned through out parameters.
            NepaliCalendar.GetTithiInfo(currentAdDate, out string tithiNe, out string pakshaNe);
            lblTithi = new Label
            {
                Text = $"तिथी: {tithiNe} {pakshaNe}",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(203, 213, 225),
                Location = new Point(8, 154),
                Size = new Size(300, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblRituAndSun = new Label
            {
                Text = $"{NepaliCalendar.GetRituNe(currentBsDate.Month)} | सूर्योदय: ०६:१६ | सूर्यास्त: १७:२१",
                Font = new Font("Segoe UI", 8f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(8, 174),
                Size = new Size(300, 18),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // A null from GetHoliday means no holiday. The banner then shows the fallback text in
            // muted colours; otherwise it shows the name in red on dark red. UpdateDateDisplay
            // repeats this same choice.
            string holidayTitle = NepaliCalendar.GetHoliday(currentBsDate.Month, currentBsDate.Day);
            lblHolidayBanner = new Label
            {
                Text = holidayTitle ?? "आज कुनै सार्वजनिक बिदा छैन",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = holidayTitle != null ? Color.FromArgb(248, 113, 113) : Color.FromArgb(100, 116, 139),
                BackColor = holidayTitle != null ? Color.FromArgb(69, 10, 10) : Color.FromArgb(15, 23, 42),
                Location = new Point(10, 196),
                Size = new Size(296, 26),
                TextAlign = ContentAlignment.MiddleCenter
            };

            btnOpenConverter = new Button
            {
                Text = "⚡ मिति रूपान्तरक खोल्नुहोस् (Win+Shift+D)",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Location = new Point(10, 232),
                Size = new Size(296, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.FromArgb(15, 23, 42),
                Cursor = Cursors.Hand
            };
            btnOpenConverter.FlatAppearance.BorderSize = 0;
            // The click only invokes the owner's callback; the converter itself is opened there.
            btnOpenConverter.Click += (s, e) => onOpenConverter();

            // One button both expands and collapses the grid; ToggleCalendarExpand swaps its text.
            btnToggleCalendar = new Button
            {
                Text = "📅 मासिक क्यालेन्डर देखाउनुहोस् ▼",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Location = new Point(10, 272),
                Size = new Size(296, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.FromArgb(241, 245, 249),
                Cursor = Cursors.Hand
            };
            btnToggleCalendar.FlatAppearance.BorderSize = 0;
            btnToggleCalendar.Click += (s, e) => ToggleCalendarExpand();

            cardPanel.Controls.Add(lblBsFullDate);
            cardPanel.Controls.Add(lblAdDate);
            cardPanel.Controls.Add(lblDayBig);
            cardPanel.Controls.Add(lblMonthYear);
            cardPanel.Controls.Add(lblTithi);
            cardPanel.Controls.Add(lblRituAndSun);
            cardPanel.Controls.Add(lblHolidayBanner);
            cardPanel.Controls.Add(btnOpenConverter);
            cardPanel.Controls.Add(btnToggleCalendar);
            // The card spans y 46 to 361. The calendar container below starts at 368 and stays
            // hidden until ToggleCalendarExpand shows it.
            this.Controls.Add(cardPanel);

            // === CALENDAR GRID CONTAINER ===
            calendarContainer = new Panel
            {
                Location = new Point(12, 368),
                Size = new Size(316, 230),
                BackColor = Color.FromArgb(15, 23, 42),
                Visible = false
            };

            // The navigation strip is docked at the top, 30 pixels high, and the grid is placed at
            // y 32 just beneath it.
            var navPanel = new Panel { Dock = DockStyle.Top, Height = 30 };
            btnPrevMonth = new Button
            {
                Text = "◀",
                Width = 30,
                Height = 24,
                Location = new Point(10, 3),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White
            };
            btnPrevMonth.FlatAppearance.BorderSize = 0;
            btnPrevMonth.Click += (s, e) => NavigateMonth(-1);

            lblMonthNav = new Label
            {
                Text = "...",
                AutoSize = false,
                Width = 220,
                Height = 24,
                Location = new Point(48, 5),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 158, 11)
            };

            btnNextMonth = new Button
            {
                Text = "▶",
                Width = 30,
                Height = 24,
                Location = new Point(276, 3),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White
            };
            btnNextMonth.FlatAppearance.BorderSize = 0;
            btnNextMonth.Click += (s, e) => NavigateMonth(1);

            navPanel.Controls.Add(btnPrevMonth);
            navPanel.Controls.Add(lblMonthNav);
            navPanel.Controls.Add(btnNextMonth);
            calendarContainer.Controls.Add(navPanel);

            // Grid of day cells (7 * 7 representing Sun-Sat + headers)
            gridCalendar = new TableLayoutPanel
            {
                Location = new Point(2, 32),
                Size = new Size(312, 190),
                ColumnCount = 7,
                RowCount = 7,
                BackColor = Color.FromArgb(30, 41, 59)
            };
            // Seven columns at 14.28 percent add up to about 100 percent of the grid width.
            for (int i = 0; i < 7; i++)
            {
                gridCalendar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.28f));
            }
            // Seven fixed 26-pixel rows take 182 pixels and fit the 190-pixel grid: row 0 holds
            // weekday names and rows 1 to 6 hold days.
            for (int j = 0; j < 7; j++)
            {
                gridCalendar.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            }

            calendarContainer.Controls.Add(gridCalendar);
            this.Controls.Add(calendarContainer);

            // === FOOTER BRANDING ===
            footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 34,
                BackColor = Color.FromArgb(15, 23, 42)
            };

            linkWeb = new LinkLabel
            {
                Text = "🌐 calendar-tools.example/downloads",
                Font = new Font("Segoe UI", 8f, FontStyle.Regular),
                LinkColor = Color.FromArgb(148, 163, 184),
                ActiveLinkColor = Color.FromArgb(245, 158, 11),
                Location = new Point(10, 8),
                AutoSize = true
            };
            linkWeb.LinkClicked += (s, e) => System.Diagnostics.Process.Start("https://calendar-tools.example/downloads");

            var version = new Label
            {
                Text = "v1.0.0 (Unified)",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(230, 9),
                AutoSize = true
            };

            footerPanel.Controls.Add(linkWeb);
            footerPanel.Controls.Add(version);
            this.Controls.Add(footerPanel);
        }

        /// <summary>
        /// Only the left button starts a drag. The capture is released and a caption press is sent
        /// to this form's handle, so Windows moves the window until the button is let go.
        /// </summary>
        private void Header_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        /// <summary>
        /// Takes the current time on each call, so the labels follow the real date. The viewed grid
        /// month is left as it is and the grid is not redrawn.
        /// </summary>
        public void UpdateDateDisplay()
        {
            currentAdDate = DateTime.Now;
            currentBsDate = NepaliCalendar.AdToBs(currentAdDate);
            // DayNamesNe is indexed by the BS date's DayOfWeek cast to int, so it needs seven
            // entries ordered from Sunday.
            lblBsFullDate.Text = $"{NepaliCalendar.ToNepaliDigits(currentBsDate.Day)} गते, {NepaliCalendar.DayNamesNe[(int)currentBsDate.DayOfWeek]}";
            lblMonthYear.Text = $"{NepaliCalendar.MonthNamesNe[currentBsDate.Month - 1]} {NepaliCalendar.ToNepaliDigits(currentBsDate.Year)}";
            lblDayBig.Text = NepaliCalendar.ToNepaliDigits(currentBsDate.Day);
            lblAdDate.Text = currentAdDate.ToString("dddd, dd MMMM yyyy");

            NepaliCalendar.GetTithiInfo(currentAdDate, out string tithiNe, out string pakshaNe);
            lblTithi.Text = $"तिथी: {tithiNe} {pakshaNe}";
            // The season comes from the BS month alone, and the sunrise and sunset times are fixed
            // text inside the string.
            lblRituAndSun.Text = $"{NepaliCalendar.GetRituNe(currentBsDate.Month)} | सूर्योदय: ०६:१६ | सूर्यास्त: १७:२१";

            string holiday = NepaliCalendar.GetHoliday(currentBsDate.Month, currentBsDate.Day);
            if (holiday != null)
            {
                lblHolidayBanner.Text = holiday;
                lblHolidayBanner.BackColor = Color.FromArgb(69, 10, 10);
                lblHolidayBanner.ForeColor = Color.FromArgb(248, 113, 113);
            }
            else
            {
                lblHolidayBanner.Text = "आज कुनै सार्वजनिक बिदा छैन";
                lblHolidayBanner.BackColor = Color.FromArgb(15, 23, 42);
                lblHolidayBanner.ForeColor = Color.FromArgb(100, 116, 139);
            }
        }

        /// <summary>
        /// Expanding sets the height to 640, so the container bottom at 368 + 230 = 598 clears the
        /// 34-pixel footer docked from 606. Collapsing hides the container and returns to 410,
        /// where the footer starts at 376. The grid is rebuilt on each expand, so it reflects the
        /// viewed month and today.
        /// </summary>
        private void ToggleCalendarExpand()
        {
            isCalendarExpanded = !isCalendarExpanded;
            if (isCalendarExpanded)
            {
                btnToggleCalendar.Text = "▲ क्यालेन्डर लुकाउनुहोस्";
                this.Size = new Size(340, 640);
                calendarContainer.Visible = true;
                RenderMonthGrid();
            }
            else
            {
                btnToggleCalendar.Text = "📅 मासिक क्यालेन्डर देखाउनुहोस् ▼";
                calendarContainer.Visible = false;
                this.Size = new Size(340, 410);
            }
        }

        /// <summary>
        /// Wraps across year ends in single steps: month 12 plus 1 gives month 1 of the next year,
        /// and month 1 minus 1 gives month 12 of the previous year. Both callers pass only -1 or 1.
        /// </summary>
        private void NavigateMonth(int delta)
        {
            viewMonth += delta;
            if (viewMonth > 12)
            {
                viewMonth = 1;
                viewYear++;
            }
            else if (viewMonth < 1)
            {
                viewMonth = 12;
                viewYear--;
            }
            RenderMonthGrid();
        }

        /// <summary>
        /// Draws the viewed month with weekday names in row 0 and days from row 1. Each day is
        /// placed by its offset from the weekday of day 1, so blank leading cells before day 1 are
        /// never created.
        /// </summary>
        private void RenderMonthGrid()
        {
            // Clearing first is required because each render adds 7 header labels plus one label
            // per day. Without it, cells from earlier months would pile up in the table. Clear
            // only removes the cells, so each old cell and its font are disposed first.
            holidayToolTip.RemoveAll();
            while (gridCalendar.Controls.Count > 0)
            {
                Control oldCell = gridCalendar.Controls[0];
                Font oldFont = oldCell.Font;
                oldCell.Dispose();
                oldFont.Dispose();
            }
            gridCalendar.Controls.Clear();
            // The navigation title always names the viewed month, not today's month.
            lblMonthNav.Text = $"{NepaliCalendar.MonthNamesNe[viewMonth - 1]} {NepaliCalendar.ToNepaliDigits(viewYear)}";

            // The headers are ordered Sunday first to match DayOfWeek numbering, so column c
            // equals the weekday number, and column 6, Saturday, is drawn in red.
            string[] weekHeaders = { "आइत", "सोम", "मङ्गल", "बुध", "बिही", "शुक्र", "शनि" };
            for (int c = 0; c < 7; c++)
            {
                var headerCell = new Label
                {
                    Text = weekHeaders[c],
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                    ForeColor = (c == 6) ? Color.FromArgb(239, 68, 68) : Color.FromArgb(148, 163, 184)
                };
                gridCalendar.Controls.Add(headerCell, c, 0);
            }

            // BsToAd gives the Gregorian date of day 1, whose weekday fixes the starting column,
            // and GetMonthDays gives how many cells follow.
            DateTime firstDayAd = NepaliCalendar.BsToAd(viewYear, viewMonth, 1);
            int daysCount = NepaliCalendar.GetMonthDays(viewYear, viewMonth);

            // For example, a Tuesday start gives 2: day 1 lands at column 2, row 1, day 5 at
            // cellIndex 6, Saturday's column, and day 6 at cellIndex 7, which wraps to column 0,
            // row 2. A 31-day month starting on Saturday ends at cellIndex 36, row 6, the last
            // grid row.
            int cellIndex = (int)firstDayAd.DayOfWeek; // 0=Sun...6=Sat
            int row = 1;
            for (int d = 1; d <= daysCount; d++)
            {
                int col = cellIndex % 7;
                row = (cellIndex / 7) + 1;

                // Today is highlighted only when year, month and day all match the date taken by
                // the last UpdateDateDisplay. Navigating to another year's same month does not
                // highlight it.
                bool isToday = (viewYear == currentBsDate.Year && viewMonth == currentBsDate.Month && d == currentBsDate.Day);
                bool isSaturday = (col == 6);
                // Holidays are looked up by month and day only, so the same cells are marked in
                // every viewed year.
                string holidayName = NepaliCalendar.GetHoliday(viewMonth, d);

                // Today's cell, black bold text on amber, takes precedence over the red used for
                // Saturdays and holidays.
                var dayCell = new Label
                {
                    Text = NepaliCalendar.ToNepaliDigits(d),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 9f, isToday ? FontStyle.Bold : FontStyle.Regular),
                    ForeColor = isToday ? Color.Black : (isSaturday || holidayName != null ? Color.FromArgb(239, 68, 68) : Color.White),
                    BackColor = isToday ? Color.FromArgb(245, 158, 11) : Color.Transparent
                };

                if (holidayName != null)
                {
                    // One ToolTip serves every holiday cell and is emptied on each render.
                    holidayToolTip.SetToolTip(dayCell, holidayName);
                }

                // Adding with an explicit column and row puts each cell at its position, whatever
                // the order of earlier additions.
                gridCalendar.Controls.Add(dayCell, col, row);
                cellIndex++;
            }
        }

        /// <summary>
        /// Persists the requested state on every call, then moves the window to the bottom of the
        /// Z-order when pinning or above all non-topmost windows when unpinning. The pin button's
        /// colour is updated to match.
        /// </summary>
        public void ToggleDesktopPin(bool pin)
        {
            isPinnedToDesktop = pin;
            settings.PinToWallpaper = pin;
            settings.Save();

            if (isPinnedToDesktop)
            {
                // Send the gadget to the bottom of the Z-order, just above the wallpaper
                SetWindowPos(this.Handle, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                btnPin.ForeColor = Color.FromArgb(245, 158, 11);
            }
            else
            {
                // Restore from bottom wallpaper level to standard floating desktop level
                SetWindowPos(this.Handle, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                btnPin.ForeColor = Color.White;
            }
        }

        /// <summary>
        /// Builds a modal settings dialog that the using block disposes after ShowDialog returns.
        /// Values are copied into settings only by the Save handler, so any other close leaves them
        /// unchanged.
        /// </summary>
        public void OpenSettingsDialog()
        {
            using (var dlg = new Form())
            {
                dlg.Text = "सजिलो पात्रो सेटिङ्स (Settings)";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.Size = new Size(400, 360);
                dlg.BackColor = Color.FromArgb(15, 23, 42);
                dlg.ForeColor = Color.White;

                var titleLbl = new Label
                {
                    Text = "⚙️ सजिलो पात्रो सेटिङ्स तथा विकल्प",
                    Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(245, 158, 11),
                    Location = new Point(20, 16),
                    AutoSize = true
                };

                var chkStartup = new CheckBox
                {
                    Text = "विन्डोज सुरु हुँदा आफै खुल्ने (Start at Windows Startup)",
                    Checked = settings.RunOnStartup,
                    Location = new Point(25, 60),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9.5f)
                };

                var chkBanner = new CheckBox
                {
                    Text = "टास्कबार स्थायी मिति ब्यानर देखाउने (Show Persistent Tray Banner)",
                    Checked = settings.ShowTrayBanner,
                    Location = new Point(25, 96),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9.5f)
                };

                var lblMode = new Label
                {
                    Text = "ब्यानर ढाँचा (Display Mode):",
                    Location = new Point(48, 128),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(148, 163, 184)
                };

                var cbMode = new ComboBox
                {
                    Location = new Point(48, 148),
                    Width = 300,
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    BackColor = Color.FromArgb(30, 41, 59),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9.5f)
                };
                // The item order must match the index mapping used both when loading and when
                // saving the mode string.
                cbMode.Items.Add("विस्तृत स्ट्रिप (Full Info Strip - Default)");
                cbMode.Items.Add("कम्प्याक्ट पिल (Compact Pill)");
                cbMode.Items.Add("मिनिमल ब्याड्ज (Minimal Badge)");
                // Stored mode strings map to combo indices. Any unknown or empty value falls back
                // to index 0, the full strip. The Save handler maps back the same way.
                cbMode.SelectedIndex = settings.TrayBannerMode == "MinimalBadge" ? 2 : (settings.TrayBannerMode == "CompactPill" ? 1 : 0);

                var chkPin = new CheckBox
                {
                    Text = "डेस्कटप वालपेपरमा टाँस्ने (Pin to Wallpaper Bottom)",
                    Checked = settings.PinToWallpaper,
                    Location = new Point(25, 188),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9.5f)
                };

                var btnUninstall = new Button
                {
                    Text = "🗑️ सजिलो पात्रो अनइन्स्टल गर्नुहोस् (Uninstall)",
                    Location = new Point(25, 230),
                    Size = new Size(335, 30),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(69, 10, 10),
                    ForeColor = Color.FromArgb(248, 113, 113),
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                btnUninstall.FlatAppearance.BorderSize = 0;
                // The dialog is closed first, then the uninstall routine runs.
                btnUninstall.Click += (s, e) =>
                {
                    dlg.Close();
                    InstallerHelper.RunUninstall(false);
                };

                var btnSave = new Button
                {
                    Text = "सुरक्षित गर्नुहोस् (Save)",
                    Location = new Point(240, 275),
                    Size = new Size(120, 32),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(245, 158, 11),
                    ForeColor = Color.Black,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                btnSave.FlatAppearance.BorderSize = 0;
                // Stores all four values and saves. It then applies the pin, which saves again
                // with the same value, notifies the owner and closes the dialog.
                btnSave.Click += (s, e) =>
                {
                    settings.RunOnStartup = chkStartup.Checked;
                    settings.ShowTrayBanner = chkBanner.Checked;
                    settings.TrayBannerMode = cbMode.SelectedIndex == 2 ? "MinimalBadge" : (cbMode.SelectedIndex == 1 ? "CompactPill" : "FullStrip");
                    settings.PinToWallpaper = chkPin.Checked;
                    settings.Save();

                    ToggleDesktopPin(settings.PinToWallpaper);
                    onSettingsChanged();
                    dlg.Close();
                };

                dlg.Controls.Add(titleLbl);
                dlg.Controls.Add(chkStartup);
                dlg.Controls.Add(chkBanner);
                dlg.Controls.Add(lblMode);
                dlg.Controls.Add(cbMode);
                dlg.Controls.Add(chkPin);
                dlg.Controls.Add(btnUninstall);
                dlg.Controls.Add(btnSave);
                // ShowDialog blocks until the dialog closes, so the using block disposes it only
                // afterward.
                dlg.ShowDialog();
            }
        }
    }
}
