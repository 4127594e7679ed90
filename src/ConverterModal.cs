/*
 * Shows a borderless, always-on-top window that converts dates between the Bikram Sambat (BS) and
 * Gregorian (AD) calendars through NepaliCalendar. The constructor sets up the form, lays out the
 * controls, then runs Recalculate once. After that, changes to the year, month, day or AD picker,
 * and the BS→AD radio's CheckedChanged, call Recalculate again. Recalculate converts the active
 * input, fills the result labels, caches six formatted strings in the last* fields, relabels the
 * copy buttons with them and computes an age up to now. The copy buttons read those cached fields
 * when clicked, and closing or Escape only hides the window so ToggleShow can bring the same
 * instance back.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvriNix.Desktop.Common;

namespace EvriNix.Desktop.Patro
{
    public class ConverterModal : Form
    {
        /// <summary>
        /// Win32 message for a left click in the non-client area. Sent with HT_CAPTION, it makes
        /// Windows treat a click anywhere on the custom title bar as a click on a caption, so the
        /// borderless form can be dragged.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int HT_CAPTION = 0x0002;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        // UI Elements
        private RadioButton rbBsToAd, rbAdToBs;
        /// <summary>
        /// Both input panels sit in the same rectangle. Only one is visible at a time, switched by
        /// the BS→AD radio's handler.
        /// </summary>
        private Panel panelBsInput, panelAdInput;
        private NumericUpDown numBsYear, numBsDay;
        private ComboBox cbBsMonth;
        private DateTimePicker dtpAdInput;
        private Label lblResultHeader, lblResultPrimary, lblResultSecondary;
        private FlowLayoutPanel flowPills;
        private Button btnCopyDevanagariFull, btnCopyDevanagariNum, btnCopyRomanBs, btnCopyIso, btnCopyEnglishShort, btnCopyEnglishFull;
        private Label lblAgeResult;
        private Label lblToast;

        /// <summary>
        /// These start empty and are written only by Recalculate after a conversion succeeds. The
        /// copy-button closures read them at click time, so a click copies whatever was last
        /// converted.
        /// </summary>
        private string lastDevanagariFull = "";
        private string lastDevanagariNum = "";
        private string lastRomanBs = "";
        private string lastIso = "";
        private string lastEnglishShort = "";
        private string lastEnglishFull = "";

        /// <summary>
        /// The order matters: BuildUi creates every label and button that Recalculate writes to, so
        /// Recalculate must come after it.
        /// </summary>
        public ConverterModal()
        {
            InitializeForm();
            BuildUi();
            Recalculate();
        }

        private void InitializeForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(460, 520);
            // No border or caption is drawn by the system, so the Paint handler below draws the
            // only outline.
            this.BackColor = Color.FromArgb(15, 23, 42); // Slate 900
            this.ForeColor = Color.FromArgb(248, 250, 252);
            this.ShowInTaskbar = false;
            // KeyPreview lets the form see Escape even when a child control such as the year box
            // has focus.
            this.KeyPreview = true;
            this.TopMost = true;

            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    // Escape hides instead of closing, so the form, its inputs and the cached
                    // strings survive for the next ToggleShow.
                    this.Hide();
                }
            };

            this.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(245, 158, 11), 1.5f))
                {
                    // The rectangle ends at Width-1/Height-1 so its right and bottom edges fall
                    // inside the drawable area and are not clipped.
                    e.Graphics.DrawRectangle(pen, 0, 0, this.Width - 1, this.Height - 1);
                }
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Base runs first, so the form's native handle already exists when the helper receives
            // the form. The color has alpha 210 over the same slate as BackColor.
            base.OnHandleCreated(e);
            AcrylicHelper.EnableGlassmorphism(this, Color.FromArgb(210, 15, 23, 42), false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close started by the user (the system close command or Alt+F4) is cancelled and
            // turned into a hide. Other reasons, such as application exit or Windows shutdown, go
            // to the base so the form can really close.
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

        public void ToggleShow()
        {
            // A disposed form cannot be shown again, so the call does nothing then.
            if (this.IsDisposed) return;
            // A minimized window counts as hidden, so toggling it restores and activates it
            // instead of hiding it.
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

        private void BuildUi()
        {
            // The collection is emptied first, so a second call would not stack a second set of
            // controls on top of the first.
            this.Controls.Clear();

            // Title Bar
            var titlePanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(30, 41, 59)
            };

            titlePanel.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    // The mouse-down gives this control the mouse capture. Releasing it before
                    // sending the caption message lets Windows take over the drag and move the
                    // whole form.
                    ReleaseCapture();
                    SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
                }
            };

            var lblTitle = new Label
            {
                Text = "⚡ सजिलो मिति रूपान्तरक (Date Converter)",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 158, 11),
                Location = new Point(12, 10),
                AutoSize = true
            };
            // The label covers part of the title panel, so it repeats the drag handling. Otherwise
            // pressing on the title text would not move the window.
            lblTitle.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
                }
            };

            var btnClose = new Button
            {
                Text = "✕",
                Size = new Size(26, 26),
                Location = new Point(424, 7),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(239, 68, 68),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            // The close button hides rather than closes, matching Escape and OnFormClosing.
            btnClose.Click += (s, e) => this.Hide();

            titlePanel.Controls.Add(lblTitle);
            titlePanel.Controls.Add(btnClose);
            this.Controls.Add(titlePanel);

            // Mode Toggle (BS to AD / AD to BS)
            var modePanel = new Panel
            {
                Location = new Point(16, 50),
                Size = new Size(428, 36),
                BackColor = Color.FromArgb(30, 41, 59)
            };

            // Checked is set in the initializer, before any handler is attached. No Recalculate
            // runs while later controls do not exist yet.
            rbBsToAd = new RadioButton
            {
                Text = "नेपाली (BS) ➔ अंग्रेजी (AD)",
                Checked = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 158, 11),
                Location = new Point(15, 6),
                AutoSize = true
            };
            // Both radios raise CheckedChanged on every switch, because checking one unchecks the
            // other. This single handler is enough to swap the panels and reconvert in either
            // direction.
            rbBsToAd.CheckedChanged += (s, e) =>
            {
                panelBsInput.Visible = rbBsToAd.Checked;
                panelAdInput.Visible = !rbBsToAd.Checked;
                Recalculate();
            };

            rbAdToBs = new RadioButton
            {
                Text = "अंग्रेजी (AD) ➔ नेपाली (BS)",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(220, 6),
                AutoSize = true
            };
            // This handler also fires on every switch, so it recolors both radios to amber for the
            // checked one and grey for the other. The BS→AD handler does no recoloring.
            rbAdToBs.CheckedChanged += (s, e) =>
            {
                rbAdToBs.ForeColor = rbAdToBs.Checked ? Color.FromArgb(245, 158, 11) : Color.FromArgb(148, 163, 184);
                rbBsToAd.ForeColor = rbBsToAd.Checked ? Color.FromArgb(245, 158, 11) : Color.FromArgb(148, 163, 184);
            };

            modePanel.Controls.Add(rbBsToAd);
            modePanel.Controls.Add(rbAdToBs);
            this.Controls.Add(modePanel);

            // Input Panels
            DateTime now = DateTime.Now;
            // Today's BS date seeds the year, month and day inputs, so the window opens on today's
            // date.
            BsDate initBs = NepaliCalendar.AdToBs(now);

            panelBsInput = new Panel
            {
                Location = new Point(16, 94),
                Size = new Size(428, 55),
                BackColor = Color.FromArgb(30, 41, 59)
            };

            var lblBsY = new Label { Text = "वर्ष (Year):", ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(10, 6), AutoSize = true, Font = new Font("Segoe UI", 8) };
            // Setting Value outside Minimum..Maximum throws, so today's BS year has to lie in
            // 1975–2100 for construction to succeed.
            numBsYear = new NumericUpDown
            {
                Minimum = 1975,
                Maximum = 2100,
                Value = initBs.Year,
                Location = new Point(10, 24),
                Width = 110,
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10)
            };
            // Each input's change handler is attached after its initial Value is set, so seeding
            // the controls does not trigger Recalculate early.
            numBsYear.ValueChanged += (s, e) => Recalculate();

            var lblBsM = new Label { Text = "महिना (Month):", ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(135, 6), AutoSize = true, Font = new Font("Segoe UI", 8) };
            cbBsMonth = new ComboBox
            {
                Location = new Point(135, 24),
                Width = 160,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f)
            };
            // Item i holds month i+1, which keeps SelectedIndex plus one equal to the BS month
            // number used in Recalculate.
            for (int i = 0; i < 12; i++)
            {
                cbBsMonth.Items.Add($"{NepaliCalendar.MonthNamesNe[i]} ({NepaliCalendar.MonthNamesEn[i]})");
            }
            cbBsMonth.SelectedIndex = initBs.Month - 1;
            cbBsMonth.SelectedIndexChanged += (s, e) => Recalculate();

            var lblBsD = new Label { Text = "गते (Day):", ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(310, 6), AutoSize = true, Font = new Font("Segoe UI", 8) };
            // The day accepts up to 32 for every month. A day the chosen month lacks is not
            // blocked here; any exception from the conversion is handled by Recalculate's catch
            // block.
            numBsDay = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 32,
                Value = initBs.Day,
                Location = new Point(310, 24),
                Width = 100,
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10)
            };
            numBsDay.ValueChanged += (s, e) => Recalculate();

            panelBsInput.Controls.Add(lblBsY);
            panelBsInput.Controls.Add(numBsYear);
            panelBsInput.Controls.Add(lblBsM);
            panelBsInput.Controls.Add(cbBsMonth);
            panelBsInput.Controls.Add(lblBsD);
            panelBsInput.Controls.Add(numBsDay);
            this.Controls.Add(panelBsInput);

            panelAdInput = new Panel
            {
                Location = new Point(16, 94),
                Size = new Size(428, 55),
                BackColor = Color.FromArgb(30, 41, 59),
                Visible = false
            };

            var lblAdInput = new Label { Text = "अंग्रेजी मिति छान्नुहोस् (Select AD Date):", ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(12, 6), AutoSize = true, Font = new Font("Segoe UI", 8) };
            // The picker starts at the same instant that seeded the BS inputs, so switching modes
            // first shows the same day.
            dtpAdInput = new DateTimePicker
            {
                Location = new Point(12, 24),
                Width = 400,
                Font = new Font("Segoe UI", 10),
                Value = now,
                Format = DateTimePickerFormat.Long
            };
            dtpAdInput.ValueChanged += (s, e) => Recalculate();

            panelAdInput.Controls.Add(lblAdInput);
            panelAdInput.Controls.Add(dtpAdInput);
            this.Controls.Add(panelAdInput);

            // Result Display
            var resultPanel = new Panel
            {
                Location = new Point(16, 156),
                Size = new Size(428, 105),
                BackColor = Color.FromArgb(30, 41, 59)
            };

            lblResultHeader = new Label
            {
                Text = "रूपान्तरित मिति (Converted Result):",
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(10, 8),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f)
            };

            lblResultPrimary = new Label
            {
                Text = "...",
                ForeColor = Color.FromArgb(245, 158, 11),
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                Location = new Point(10, 30),
                Size = new Size(408, 30)
            };

            lblResultSecondary = new Label
            {
                Text = "...",
                ForeColor = Color.FromArgb(203, 213, 225),
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(10, 64),
                Size = new Size(408, 30)
            };

            resultPanel.Controls.Add(lblResultHeader);
            resultPanel.Controls.Add(lblResultPrimary);
            resultPanel.Controls.Add(lblResultSecondary);
            this.Controls.Add(resultPanel);

            var lblCopyHint = new Label
            {
                Text = "📋 १-क्लिकमा क्लिपबोर्डमा कपी गर्नुहोस् (Click format to copy):",
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(16, 268),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f)
            };
            this.Controls.Add(lblCopyHint);

            // The six copy buttons are AutoSize and wrap inside this fixed 428×85 area as their
            // texts change length.
            flowPills = new FlowLayoutPanel
            {
                Location = new Point(16, 288),
                Size = new Size(428, 85),
                BackColor = Color.Transparent
            };

            // Each getter is a closure over a field, not a copy of its current value. The initial
            // captions are overwritten by the first Recalculate.
            btnCopyDevanagariFull = CreateCopyButton("नेपाली पूरा मिति", () => lastDevanagariFull);
            btnCopyDevanagariNum = CreateCopyButton("२०८३-०७-१८", () => lastDevanagariNum);
            btnCopyRomanBs = CreateCopyButton("2083-07-18", () => lastRomanBs);
            btnCopyIso = CreateCopyButton("2026-11-03", () => lastIso);
            btnCopyEnglishShort = CreateCopyButton("03/11/2026", () => lastEnglishShort);
            btnCopyEnglishFull = CreateCopyButton("Tuesday, Nov 3", () => lastEnglishFull);

            flowPills.Controls.Add(btnCopyDevanagariFull);
            flowPills.Controls.Add(btnCopyDevanagariNum);
            flowPills.Controls.Add(btnCopyRomanBs);
            flowPills.Controls.Add(btnCopyIso);
            flowPills.Controls.Add(btnCopyEnglishShort);
            flowPills.Controls.Add(btnCopyEnglishFull);
            this.Controls.Add(flowPills);

            // Toast Notification Label
            lblToast = new Label
            {
                Text = "",
                ForeColor = Color.FromArgb(16, 185, 129),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(16, 375),
                Size = new Size(428, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblToast);

            // Age Calculation Panel
            var agePanel = new Panel
            {
                Location = new Point(16, 400),
                Size = new Size(428, 65),
                BackColor = Color.FromArgb(30, 41, 59)
            };

            var lblAgeHeader = new Label
            {
                Text = "🎂 उमेर गणना (Age as of Today):",
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(10, 6),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f)
            };

            lblAgeResult = new Label
            {
                Text = "उमेर गणना भइरहेको छ...",
                ForeColor = Color.White,
                Location = new Point(10, 28),
                Size = new Size(408, 28),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
            };

            agePanel.Controls.Add(lblAgeHeader);
            agePanel.Controls.Add(lblAgeResult);
            this.Controls.Add(agePanel);

            // Footer
            var footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                BackColor = Color.FromArgb(15, 23, 42)
            };

            var lblFooter = new Label
            {
                Text = "💡 'Win + Shift + D' दबाएर जुनसुकै बेला खोल्न सक्नुहुन्छ | Esc थिचेर लुकाउनुहोस्",
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(12, 10),
                AutoSize = true,
                Font = new Font("Segoe UI", 8)
            };
            footerPanel.Controls.Add(lblFooter);
            this.Controls.Add(footerPanel);
        }

        /// <summary>
        /// Builds one flat copy button whose click calls getValue at that moment. A non-empty
        /// result is put on the clipboard and echoed in the toast.
        /// </summary>
        private Button CreateCopyButton(string defaultText, Func<string> getValue)
        {
            var btn = new Button
            {
                Text = defaultText,
                Font = new Font("Segoe UI", 8.5f),
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Height = 32,
                AutoSize = true,
                Cursor = Cursors.Hand,
                Margin = new Padding(3)
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += (s, e) =>
            {
                string val = getValue();
                // Clipboard.SetText rejects null or empty text. This guard means an empty cache,
                // for example after a first conversion that failed, copies nothing.
                if (!string.IsNullOrEmpty(val))
                {
                    Clipboard.SetText(val);
                    ShowToast($"✓ प्रतिलिपि गरियो: {val}");
                }
            };
            return btn;
        }

        private void ShowToast(string message)
        {
            lblToast.Text = message;
            // A one-shot WinForms timer whose Tick runs on the UI thread after 2.5 s. It clears
            // the toast, then stops and disposes itself so it never fires again.
            var timer = new System.Windows.Forms.Timer { Interval = 2500 };
            timer.Tick += (s, e) =>
            {
                lblToast.Text = "";
                timer.Stop();
                timer.Dispose();
            };
            timer.Start();
        }

        /// <summary>
        /// Reads whichever input panel is active and converts it to both a BS date and an AD date.
        /// Everything after the mode branch (the caches, button captions and age) works from those
        /// two values, so both modes feed the same output code.
        /// </summary>
        private void Recalculate()
        {
            try
            {
                DateTime adDate;
                BsDate bsDate;

                if (rbBsToAd.Checked)
                {
                    int y = (int)numBsYear.Value;
                    // The combo items are in month order, so index 0 is month 1.
                    int m = cbBsMonth.SelectedIndex + 1;
                    int d = (int)numBsDay.Value;

                    adDate = NepaliCalendar.BsToAd(y, m, d);
                    // The BS value is built from the user's own inputs, with the weekday taken
                    // from the AD result. The BS side shown is exactly what was entered.
                    bsDate = new BsDate(y, m, d, adDate.DayOfWeek);

                    lblResultPrimary.Text = adDate.ToString("dddd, dd MMMM yyyy");
                    lblResultSecondary.Text = $"नेपाली: {NepaliCalendar.FormatBsNe(bsDate)}";
                }
                else
                {
                    adDate = dtpAdInput.Value;
                    bsDate = NepaliCalendar.AdToBs(adDate);

                    lblResultPrimary.Text = NepaliCalendar.FormatBsNe(bsDate);
                    lblResultSecondary.Text = $"अंग्रेजी: {adDate.ToString("dddd, dd MMMM yyyy")}";
                }

                // Cache strings
                lastDevanagariFull = NepaliCalendar.FormatBsNe(bsDate);
                // ToNepaliDigits returns a string, so month and day are padded to two Devanagari
                // digits by hand: month 7 gives "०७".
                lastDevanagariNum = $"{NepaliCalendar.ToNepaliDigits(bsDate.Year)}-{NepaliCalendar.ToNepaliDigits(bsDate.Month).PadLeft(2, '०')}-{NepaliCalendar.ToNepaliDigits(bsDate.Day).PadLeft(2, '०')}";
                // Latin-digit BS date padded as yyyy-MM-dd; for example, year 2083, month 7, day
                // 18 gives "2083-07-18".
                lastRomanBs = $"{bsDate.Year:D4}-{bsDate.Month:D2}-{bsDate.Day:D2}";
                lastIso = adDate.ToString("yyyy-MM-dd");
                // Without an explicit culture, "/" in a custom format is replaced by the current
                // culture's date separator. Day and month names in the other formats likewise
                // follow the current culture.
                lastEnglishShort = adDate.ToString("dd/MM/yyyy");
                lastEnglishFull = adDate.ToString("dddd, MMMM d, yyyy");

                // Update button caps
                btnCopyDevanagariFull.Text = "📋 " + lastDevanagariFull;
                btnCopyDevanagariNum.Text = "📋 " + lastDevanagariNum;
                btnCopyRomanBs.Text = "📋 " + lastRomanBs;
                btnCopyIso.Text = "📋 " + lastIso;
                btnCopyEnglishShort.Text = "📋 " + lastEnglishShort;
                btnCopyEnglishFull.Text = "📋 " + lastEnglishFull;

                // Age Calculation
                DateTime now = DateTime.Now;
                // Any AD date after the current moment is reported as future and gets no age.
                if (adDate <= now)
                {
                    // Years, months and days are first subtracted field by field, then borrows fix
                    // negative parts. For example, adDate 2000-05-20 and now 2024-03-10 give 24,
                    // −2, −10. The day borrow makes months −3 and counts from 2000-05-20 plus 285
                    // months, which is 2024-02-20, giving 19 days. The month borrow below then
                    // turns this into 23 years, 9 months, 19 days.
                    int totalYears = now.Year - adDate.Year;
                    int totalMonths = now.Month - adDate.Month;
                    int totalDays = now.Day - adDate.Day;

                    if (totalDays < 0)
                    {
                        totalMonths--;
                        // The days are counted from the last monthly anniversary before today;
                        // AddMonths clamps it to the end of a shorter month. Example: adDate
                        // 2000-01-31, now 2024-03-01 counts from 2024-02-29, giving 1 day.
                        totalDays = (now.Date - adDate.Date.AddMonths(totalYears * 12 + totalMonths)).Days;
                    }
                    // The month borrow runs after the day borrow, because the day step can push
                    // months from 0 to −1.
                    if (totalMonths < 0)
                    {
                        totalYears--;
                        totalMonths += 12;
                    }

                    // The same age is shown twice, once in Devanagari digits and once in Latin
                    // digits.
                    lblAgeResult.Text = $"{NepaliCalendar.ToNepaliDigits(totalYears)} वर्ष, {NepaliCalendar.ToNepaliDigits(totalMonths)} महिना, {NepaliCalendar.ToNepaliDigits(totalDays)} दिन ({totalYears} Years, {totalMonths} Months, {totalDays} Days)";
                }
                else
                {
                    lblAgeResult.Text = "यो मिति भविष्यको हो (Future Date)";
                }
            }
            catch (Exception ex)
            {
                // Any exception from conversion or formatting lands here. Only the two result
                // labels change: the cached strings, button captions and age text keep their last
                // good values.
                lblResultPrimary.Text = "त्रुटि: अवैध मिति!";
                lblResultSecondary.Text = ex.Message;
            }
        }
    }
}
