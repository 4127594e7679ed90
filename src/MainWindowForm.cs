using System;
using System.Drawing;
using System.Windows.Forms;
using EvriNix.Desktop.Common;

namespace EvriNix.Desktop.Patro
{
    /// <summary>
    /// The main window: tab 0 the calendar (the gadget hosted as a child form), 1 the daily
    /// panchanga, 2 the date converter (hosted), 3 settings and sync. Closing by the user hides it.
    /// </summary>
    public class MainWindowForm : Form
    {
        private readonly AppSettings settings;

        private TabControl tabs;
        private GadgetForm calendarGadget;
        private ConverterModal converter;

        private Label lblPanchangaBs, lblPanchangaAd, lblPanchangaTithi, lblPanchangaRitu, lblPanchangaHoliday;

        private Button btnOpenSettings, btnCheckUpdate, btnDownloadUpdate;
        private Label lblUpdateResult;

        public MainWindowForm(AppSettings appSettings, Action onSettingsChanged)
        {
            settings = appSettings;

            Text = "सजिलो पात्रो";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(480, 680);
            BackColor = Color.FromArgb(15, 23, 42);
            ForeColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9f);

            tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            // Pages are addressed by index from here on (0 calendar, 1 panchanga, 2 converter, 3
            // settings and sync), so adding or reordering a page means changing SwitchTab callers,
            // ShowSelectedPage and ApplyOptionsLanguage too.
            for (int i = 0; i < 4; i++)
            {
                tabs.TabPages.Add(new TabPage { BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.FromArgb(248, 250, 252), AutoScroll = true });
            }
            // ShowSelectedPage reads calendarGadget, converter and the panchanga labels set below;
            // nothing later in the constructor changes the selection, so the first call comes from
            // OnVisibleChanged when the window is shown.
            tabs.SelectedIndexChanged += (s, e) => ShowSelectedPage();
            Controls.Add(tabs);

            // 0: calendar
            calendarGadget = new GadgetForm(settings, () => SwitchTab(2), onSettingsChanged);
            // The gadget is given SwitchTab(2) as its way to bring up the converter page.
            HostForm(calendarGadget, tabs.TabPages[0]);

            // 1: panchanga
            lblPanchangaBs = AddPanchangaLabel(20, 12f, FontStyle.Bold, Color.FromArgb(245, 158, 11));
            lblPanchangaAd = AddPanchangaLabel(60, 9.5f, FontStyle.Regular, Color.FromArgb(148, 163, 184));
            lblPanchangaTithi = AddPanchangaLabel(100, 10.5f, FontStyle.Regular, Color.FromArgb(203, 213, 225));
            lblPanchangaRitu = AddPanchangaLabel(140, 10.5f, FontStyle.Regular, Color.FromArgb(203, 213, 225));
            lblPanchangaHoliday = AddPanchangaLabel(180, 10f, FontStyle.Bold, Color.FromArgb(248, 113, 113));

            // 2: converter
            converter = new ConverterModal();
            HostForm(converter, tabs.TabPages[2]);

            // 3: settings and sync
            TabPage syncPage = tabs.TabPages[3];
            btnOpenSettings = AddSyncButton(syncPage, 20, Color.FromArgb(51, 65, 85));
            btnOpenSettings.Click += (s, e) => calendarGadget.OpenSettingsDialog();
            btnCheckUpdate = AddSyncButton(syncPage, 64, Color.FromArgb(16, 185, 129));
            btnCheckUpdate.Click += (s, e) => CheckForUpdate();
            lblUpdateResult = new Label
            {
                Location = new Point(20, 112),
                Size = new Size(430, 160),
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(203, 213, 225)
            };
            syncPage.Controls.Add(lblUpdateResult);
            btnDownloadUpdate = AddSyncButton(syncPage, 280, Color.FromArgb(245, 158, 11));
            btnDownloadUpdate.Visible = false;
            btnDownloadUpdate.Click += (s, e) => DownloadUpdate();

            ApplyOptionsLanguage();
        }

        private static void HostForm(Form form, TabPage page)
        {
            // A form must stop being top-level before it can be added to another control; WinForms
            // throws otherwise. It stays hidden until ShowSelectedPage calls Show.
            form.TopLevel = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(0, 0);
            page.Controls.Add(form);
        }

        private Label AddPanchangaLabel(int y, float size, FontStyle style, Color color)
        {
            var label = new Label
            {
                Location = new Point(20, y),
                Size = new Size(430, 32),
                Font = new Font("Segoe UI", size, style),
                ForeColor = color,
                TextAlign = ContentAlignment.MiddleLeft
            };
            tabs.TabPages[1].Controls.Add(label);
            return label;
        }

        private static Button AddSyncButton(TabPage page, int y, Color backColor)
        {
            var button = new Button
            {
                Location = new Point(20, y),
                Size = new Size(430, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = backColor,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            page.Controls.Add(button);
            return button;
        }

        public void SwitchTab(int index)
        {
            // A change of page runs ShowSelectedPage through SelectedIndexChanged.
            if (tabs.SelectedIndex == index) ShowSelectedPage();
            else tabs.SelectedIndex = index;
        }

        /// <summary>
        /// Shows again a hosted form that hid itself, and works out the calendar and the panchanga
        /// for today each time its page is shown.
        /// </summary>
        private void ShowSelectedPage()
        {
            switch (tabs.SelectedIndex)
            {
                case 0:
                    // Refreshed on every visit so holidays registered by a sync since the last
                    // visit appear.
                    calendarGadget.Show();
                    calendarGadget.RefreshHolidayDisplay();
                    break;
                case 1:
                    // Worked out again on every visit, so a window left open past midnight shows
                    // the new day next time.
                    UpdatePanchanga();
                    break;
                case 2:
                    converter.Show();
                    break;
            }
        }

        private void UpdatePanchanga()
        {
            // AdToBs throws when the local date is outside BS 1975-2100.
            DateTime today = DateTime.Now;
            BsDate bs = NepaliCalendar.AdToBs(today);
            NepaliCalendar.GetTithiInfo(today, out string tithi, out string paksha);
            // Null when no holiday is registered for the day, for example before any sync; the
            // label then gets the fixed text.
            string holiday = NepaliCalendar.GetHoliday(bs.Month, bs.Day);

            lblPanchangaBs.Text = NepaliCalendar.FormatBsNe(bs);
            lblPanchangaAd.Text = today.ToString("dddd, dd MMMM yyyy");
            lblPanchangaTithi.Text = $"तिथी: {tithi} {paksha}";
            lblPanchangaRitu.Text = NepaliCalendar.GetRituNe(bs.Month);
            lblPanchangaHoliday.Text = holiday ?? "आज कुनै सार्वजनिक बिदा छैन";
        }

        private void CheckForUpdate()
        {
            // Re-enabled only inside the callback, which keeps checks from overlapping; if the
            // callback never runs the button stays disabled.
            btnCheckUpdate.Enabled = false;
            HolidaySyncService.CheckForUpdateManual((hasUpdate, latestVersion, releaseNotes, downloadUrl) =>
            {
                // The callback may arrive on any thread, so every control change goes through
                // BeginInvoke.
                BeginInvoke(new Action(() =>
                {
                    // The language is read when the answer arrives, not when the button was
                    // clicked.
                    bool isEn = settings.OptionsLanguage != "ne";
                    if (hasUpdate)
                    {
                        lblUpdateResult.Text = (isEn
                            ? "A new version of SajiloPatro (" + latestVersion + ") is available!"
                            : "सजिलो पात्रोको नयाँ संस्करण " + latestVersion + " उपलब्ध छ!") + "\n\n" + releaseNotes + "\n\n" + downloadUrl;
                    }
                    else
                    {
                        lblUpdateResult.Text = (isEn
                            ? "SajiloPatro is up to date. Public holidays have been synced."
                            : "सजिलो पात्रो पूर्ण रूपमा अद्यावधिक छ। सार्वजनिक बिदाहरू सिङ्क भए।") + " (" + latestVersion + ")";
                    }
                    // The download button is visible only while the last check reported an update.
                    btnDownloadUpdate.Visible = hasUpdate;
                    btnCheckUpdate.Enabled = true;
                    // The sync may have registered or changed holidays, so the hosted calendar is
                    // redrawn.
                    calendarGadget.RefreshHolidayDisplay();
                }));
            });
        }

        private void DownloadUpdate()
        {
            HolidaySyncService.DownloadAndExecuteUpdate((success, errMsg) =>
            {
                // Success needs no message. BeginInvoke needs a live window handle, so a disposed
                // form is left alone.
                if (success || IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    bool isEn = settings.OptionsLanguage != "ne";
                    lblUpdateResult.Text = (isEn ? "Failed to download update: " : "अपडेट डाउनलोड गर्न असफल भयो: ") + (errMsg ?? (isEn ? "Unknown error" : "अज्ञात त्रुटि"));
                }));
            });
        }

        /// <summary>
        /// Applies the options language (any value but "ne" is English) to the tab captions and
        /// the settings and sync page.
        /// </summary>
        public void ApplyOptionsLanguage()
        {
            bool isEn = settings.OptionsLanguage != "ne";
            tabs.TabPages[0].Text = isEn ? "📅 SajiloPatro" : "📅 सजिलो पात्रो";
            tabs.TabPages[1].Text = isEn ? "🪐 Daily Panchanga & Muhurat" : "🪐 दैनिक पञ्चाङ्ग तथा साइत";
            tabs.TabPages[2].Text = isEn ? "⚡ Date Converter" : "⚡ मिति रूपान्तरक";
            tabs.TabPages[3].Text = isEn ? "⚙️ App Settings & Sync" : "⚙️ एप सेटिङ्स तथा सिङ्क";
            btnOpenSettings.Text = isEn ? "⚙️ App Settings & Uninstall" : "⚙️ एप सेटिङ्स तथा अनइन्स्टल";
            btnCheckUpdate.Text = isEn ? "🔄 Sync & Check for Updates" : "🔄 अनलाइन सिङ्क तथा अपडेट जाँच";
            btnDownloadUpdate.Text = isEn ? "⬇️ Download and update now" : "⬇️ अहिले डाउनलोड गरी अपडेट गर्नुहोस्";
        }

        public void ToggleShow()
        {
            if (IsDisposed) return;
            // A minimized window counts as not shown, so the toggle restores it instead of hiding
            // it.
            if (Visible && WindowState != FormWindowState.Minimized)
            {
                Hide();
            }
            else
            {
                Show();
                // Show alone leaves a minimized window minimized; BringToFront and Activate raise
                // it above other windows.
                WindowState = FormWindowState.Normal;
                BringToFront();
                Activate();
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Each time the window appears, the page already selected is refreshed.
            if (Visible) ShowSelectedPage();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close (close box, Alt+F4) is turned into a hide; other reasons such as
            // Windows shutdown or Application.Exit go through, so the app can still end.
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
    }
}
