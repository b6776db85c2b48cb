/*
 * Main window of the program. It loads the saved AppData once, builds every control by hand, and
 * positions them in code using values scaled by D. It shows the providers in a list on the right
 * and the decoded fields of the selected one on the left, and its handlers change data and call
 * Storage.Save right after. Apply, helper install and helper removal each run on a thread-pool
 * thread and report back through BeginInvoke. The busy flag keeps a second background operation
 * from starting until the first has finished.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RDCM
{
    public class MainForm : DarkForm
    {
        /// <summary>
        /// Completion callback used by RunElevated. It receives the elevated process's exit code,
        /// whether the UAC prompt was declined, and an exception message or null. It always runs on
        /// the UI thread.
        /// </summary>
        private delegate void ElevatedDone(int exitCode, bool cancelled, string error);

        /// <summary>
        /// Holds the in-memory copy of the persisted settings. Every handler that changes it calls
        /// Storage.Save at once, so the copy on disk stays the same as this one.
        /// </summary>
        private AppData data;
        /// <summary>
        /// True from the start of RunElevated or DoApply until their UI-thread completion.
        /// UpdateButtons, UpdateHelperLabel and the click handlers read it so that two background
        /// operations never overlap.
        /// </summary>
        private bool busy;

        private TLabel lblTitle, lblSub, lblStatus, lblTheme;
        private FlatButton btnThemeDark, btnThemeLight, btnAbout, btnHelp;
        private RoundedPanel statusCard, listCard, detailsCard, optionsCard;
        private Panel leftArea;
        private TLabel lblListTitle, lblEmpty;
        private ProviderListBox list;
        private FlatButton btnAdd;
        private TLabel dTitle, dHostL, dRelayL, dApiL, dKeyL;
        private DarkInput inHost, inRelay, inApi, inKey;
        private FlatButton btnApply, btnEdit, btnDelete;
        private TLabel oTitle, oPathL, lblHelper;
        private TCheck chkRestart;
        private DarkInput inPath;
        private FlatButton btnBrowse, btnHelperInstall, btnHelperRemove;

        /// <summary>
        /// Guards LayoutLeft against being called again while it is still running, for example by
        /// leftArea's Resize handler while the cards are being moved. It is cleared in a finally
        /// block.
        /// </summary>
        private bool inLeftLayout;

        public MainForm()
        {
            // Settings are loaded and the theme is applied before any control is built, so the
            // colours read below already belong to the chosen theme. Any stored theme other than
            // "light" gives the dark theme.
            data = Storage.Load();
            Theme.Apply(data.Theme != "light");

            Text = "مدیریت کانفیگ سرور RustDesk";
            Font = Theme.F(9.5f);
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;

            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // Uses the design size, scaled, but never larger than the working area minus a margin.
            // For example, at scale 1 on a 1280x720 working area the width is min(980, 1240) = 980
            // and the height is min(690, 640) = 640.
            ClientSize = new Size(Math.Min(D(980), work.Width - D(40)), Math.Min(D(690), work.Height - D(80)));
            // The minimum size is the resulting outer size, capped to the working area. The user
            // can never shrink the window below its starting size, so the fixed layout offsets
            // below stay on screen.
            MinimumSize = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
            Diag.Log("form size " + Width + "x" + Height + " work area " + work.Width + "x" + work.Height);

            BuildUi();
            Diag.Log("ui built");

            // The handler is attached before the first DoLayout. Every later resize then reruns
            // the whole layout.
            Resize += (a, b) => DoLayout();
            DoLayout();
            Diag.Log("layout done");

            // Selects the active provider if it is still in the list. ShowDetails and
            // UpdateButtons then reflect that selection.
            RefreshList(data.Active);
            ShowDetails();
            UpdateButtons();
            UpdateThemeButtons();
            // Starts empty. OnFirstShown fills it in once the window is visible, because the
            // status query may take time.
            lblHelper.Text = "";

            Shown += (a, b) => OnFirstShown();
            Diag.Log("ctor done");
        }

        /// <summary>
        /// Shorthand used for every layout number. It passes a design-pixel value through Theme.D.
        /// </summary>
        private static int D(int v) { return Theme.D(v); }

        private void OnFirstShown()
        {
            Diag.Log("shown");
            try
            {
                // Moves the window so its top-left corner is not above or left of the primary
                // working area.
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                if (Top < wa.Top) Top = wa.Top;
                if (Left < wa.Left) Left = wa.Left;
                Activate();
            }
            catch (Exception ex) { Diag.Error("position", ex); }

            // Defer anything that could take time, so the window appears immediately.
            BeginInvoke(new MethodInvoker(delegate
            {
                // If the icon can't be extracted, the window keeps its default icon and nothing
                // else happens.
                try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                // The saved path is passed to FindRustDesk as a hint. A null result leaves the box
                // empty, and DoApply later treats an empty box as null.
                try { inPath.Text = ConfigService.FindRustDesk(data.ExePath) ?? ""; } catch (Exception e) { Diag.Error("find exe", e); }
                try { UpdateHelperLabel(); } catch (Exception e) { Diag.Error("helper label", e); }
                Diag.Log("late init done");
            }));
        }

        // ------------------------------------------------------------------ UI construction

        private TLabel Lbl(Control parent, string text, float size, FontStyle style, Tone tone)
        {
            // Creates a label and adds it to the given parent. Its position stays unset until the
            // layout methods run.
            var l = new TLabel { Text = text, Font = Theme.F(size, style), Tone = tone };
            parent.Controls.Add(l);
            return l;
        }

        private void BuildUi()
        {
            lblTitle = Lbl(this, "مدیریت کانفیگ سرور RustDesk", 18f, FontStyle.Bold, Tone.Text);
            lblSub = Lbl(this, "رشته کانفیگ ارائه‌دهنده را اضافه کنید، از لیست انتخاب کنید و با یک کلیک اعمال کنید.", 10f, FontStyle.Regular, Tone.Muted);

            btnAbout = new FlatButton { Kind = BtnKind.Ghost, Text = "درباره" };
            Controls.Add(btnAbout);
            btnHelp = new FlatButton { Kind = BtnKind.Ghost, Text = "راهنما" };
            Controls.Add(btnHelp);
            // Each dialog is modal and is disposed as soon as it closes.
            btnAbout.Click += delegate { using (var f = new AboutForm()) f.ShowDialog(this); };
            btnHelp.Click += delegate { using (var f = new HelpForm()) f.ShowDialog(this); };

            lblTheme = Lbl(this, "تم:", 9.5f, FontStyle.Regular, Tone.Muted);
            btnThemeLight = new FlatButton { Text = "روشن" };
            Controls.Add(btnThemeLight);
            btnThemeDark = new FlatButton { Text = "تیره" };
            Controls.Add(btnThemeDark);
            btnThemeLight.Click += delegate { SetTheme(false); };
            btnThemeDark.Click += delegate { SetTheme(true); };

            // status
            statusCard = new RoundedPanel { Radius = D(12) };
            Controls.Add(statusCard);
            lblStatus = Lbl(statusCard, "آماده", 9.5f, FontStyle.Regular, Tone.Muted);

            // list (right)
            listCard = new RoundedPanel();
            Controls.Add(listCard);
            lblListTitle = Lbl(listCard, "ارائه‌دهندگان", 12f, FontStyle.Bold, Tone.Text);
            btnAdd = new FlatButton { Text = "＋ افزودن" };
            listCard.Controls.Add(btnAdd);
            btnAdd.Click += delegate { AddClick(); };

            list = new ProviderListBox();
            listCard.Controls.Add(list);
            // Changing the selection refreshes the detail fields and enables or disables the
            // action buttons.
            list.SelectedIndexChanged += delegate { ShowDetails(); UpdateButtons(); };
            // A double-click edits only when there is a selected item. EditClick also returns at
            // once while busy.
            list.DoubleClick += delegate { if (list.SelectedItem != null) EditClick(); };
            lblEmpty = Lbl(listCard, "هنوز ارائه‌دهنده‌ای اضافه نشده است.", 9.5f, FontStyle.Regular, Tone.Muted);
            lblEmpty.Align = TAlign.Center;

            // left area = a scrollable viewport
            leftArea = new Panel { BackColor = Theme.Bg, AutoScroll = true };
            // Both cards together reach D(492) in height (262 + 14 + 216). With AutoScroll on, the
            // viewport scrolls whenever it is shorter than that.
            Controls.Add(leftArea);
            // Resizing the viewport, which DoLayout also triggers, lays the cards out again.
            leftArea.Resize += delegate { LayoutLeft(); };

            // details
            detailsCard = new RoundedPanel();
            leftArea.Controls.Add(detailsCard);
            dTitle = Lbl(detailsCard, "جزئیات ارائه‌دهنده انتخاب‌شده", 12f, FontStyle.Bold, Tone.Text);
            dHostL = Lbl(detailsCard, "سرور (Host)", 9f, FontStyle.Regular, Tone.Muted);
            dRelayL = Lbl(detailsCard, "ریلی (Relay)", 9f, FontStyle.Regular, Tone.Muted);
            dApiL = Lbl(detailsCard, "API", 9f, FontStyle.Regular, Tone.Muted);
            dKeyL = Lbl(detailsCard, "کلید عمومی (Key)", 9f, FontStyle.Regular, Tone.Muted);
            inHost = RoInput(detailsCard);
            inRelay = RoInput(detailsCard);
            inApi = RoInput(detailsCard);
            inKey = RoInput(detailsCard);
            btnApply = new FlatButton { Text = "✓  اعمال کانفیگ" };
            detailsCard.Controls.Add(btnApply);
            btnEdit = new FlatButton { Kind = BtnKind.Ghost, Text = "ویرایش" };
            detailsCard.Controls.Add(btnEdit);
            btnDelete = new FlatButton { Kind = BtnKind.Danger, Text = "حذف" };
            detailsCard.Controls.Add(btnDelete);
            btnApply.Click += delegate { ApplyClick(); };
            btnEdit.Click += delegate { EditClick(); };
            btnDelete.Click += delegate { DeleteClick(); };

            // options
            optionsCard = new RoundedPanel();
            leftArea.Controls.Add(optionsCard);
            oTitle = Lbl(optionsCard, "تنظیمات", 12f, FontStyle.Bold, Tone.Text);
            // Checked by default. Its value is read only once, in DoApply, and passed on to
            // ConfigService.Apply.
            chkRestart = new TCheck { Text = "RustDesk قبل از اعمال بسته و بعد از آن دوباره اجرا شود (پیشنهاد می‌شود)", Checked = true };
            optionsCard.Controls.Add(chkRestart);
            oPathL = Lbl(optionsCard, "مسیر rustdesk.exe", 9f, FontStyle.Regular, Tone.Muted);
            inPath = RoInput(optionsCard);
            btnBrowse = new FlatButton { Kind = BtnKind.Ghost, Text = "انتخاب..." };
            optionsCard.Controls.Add(btnBrowse);
            btnBrowse.Click += delegate { BrowseClick(); };
            lblHelper = Lbl(optionsCard, "", 9f, FontStyle.Regular, Tone.Muted);
            // Wrapping lets the longer helper status messages fit in a label two lines high.
            lblHelper.Wrap = true;
            btnHelperInstall = new FlatButton { Kind = BtnKind.Ghost, Text = "نصب / به‌روزرسانی سرویس" };
            optionsCard.Controls.Add(btnHelperInstall);
            btnHelperRemove = new FlatButton { Kind = BtnKind.Danger, Text = "حذف سرویس" };
            optionsCard.Controls.Add(btnHelperRemove);
            btnHelperInstall.Click += delegate { InstallHelperClick(); };
            btnHelperRemove.Click += delegate { RemoveHelperClick(); };
        }

        private DarkInput RoInput(Control parent)
        {
            var inp = new DarkInput(false, true);
            // Every field built here is read-only. That includes the path box, which changes only
            // through BrowseClick or the lookup in OnFirstShown.
            inp.ReadOnly = true;
            parent.Controls.Add(inp);
            return inp;
        }

        // ------------------------------------------------------------------ layout

        private void DoLayout()
        {
            int cw = ClientSize.Width, ch = ClientSize.Height, m = D(24);
            // The client area is empty, for example while the window is minimized. Layout is
            // skipped so no negative widths are set.
            if (cw <= 0 || ch <= 0) return;

            int buttonsW = D(350);
            // A 350-unit strip at the left holds the header buttons, and the title fills the rest
            // of the width. At scale 1 with cw = 980 the title starts at 374 and is 980 - 48 - 350
            // = 582 wide.
            lblTitle.SetBounds(m + buttonsW, D(14), cw - 2 * m - buttonsW, D(40));
            lblSub.SetBounds(m + buttonsW, D(54), cw - 2 * m - buttonsW, D(24));
            btnAbout.SetBounds(m, D(22), D(72), D(32));
            btnHelp.SetBounds(m + D(80), D(22), D(72), D(32));
            btnThemeDark.SetBounds(m + D(172), D(22), D(62), D(32));
            btnThemeLight.SetBounds(m + D(240), D(22), D(62), D(32));
            lblTheme.SetBounds(m + D(306), D(22), D(36), D(32));

            int statusH = D(46);
            // The status card is pinned to the bottom margin. The body height below is measured
            // from it.
            statusCard.SetBounds(m, ch - m - statusH, cw - 2 * m, statusH);
            lblStatus.SetBounds(D(16), 0, statusCard.Width - D(32), statusH);

            int top = D(92);
            // Fills the space from the header down to 14 units above the status card. With ch =
            // 690: the status top is 690 - 24 - 46 = 620, so bodyH = 620 - 14 - 92 = 514.
            int bodyH = statusCard.Top - D(14) - top;
            int listW = D(300);
            // The list card has a fixed width of 300 at the right. The scroll viewport takes what
            // remains after a 16-unit gap, for example 980 - 48 - 300 - 16 = 616.
            listCard.SetBounds(cw - m - listW, top, listW, bodyH);
            leftArea.SetBounds(m, top, cw - 2 * m - listW - D(16), bodyH);

            lblListTitle.SetBounds(listCard.Width - D(16) - D(150), D(14), D(150), D(34));
            btnAdd.SetBounds(D(14), D(14), D(104), D(34));
            list.SetBounds(D(10), D(60), listCard.Width - D(20), listCard.Height - D(70));
            // The empty-list label sits over the same area as the list. RefreshList shows exactly
            // one of the two.
            lblEmpty.SetBounds(D(10), D(70), listCard.Width - D(20), D(60));

            LayoutLeft();
        }

        /// <summary>Lays out the two cards' contents and positions the cards inside the scrollable
        /// viewport (top area, bottom status bar and the list card are already where they belong).</summary>
        private void LayoutLeft()
        {
            if (inLeftLayout) return;
            inLeftLayout = true;
            try
            {
                int w = leftArea.ClientSize.Width;
                // Returning here still runs the finally block, so the guard flag is reset.
                if (w <= 0) return;

                // The cards have fixed heights with a 14-unit gap between them. Only their width
                // follows the viewport.
                detailsCard.SetBounds(0, 0, w, D(262));
                optionsCard.SetBounds(0, D(276), w, D(216));

                LayoutDetails();
                LayoutOptions();
            }
            finally { inLeftLayout = false; }
        }

        private void LayoutDetails()
        {
            // Splits the inner width into two equal columns. For example, with w = 616: fw = 576,
            // half = (576 - 14) / 2 = 281, col1 = 20 + 281 + 14 = 315 and col2 = 20.
            int w = detailsCard.Width, p = D(20), fw = w - 2 * p, gap = D(14);
            int half = (fw - gap) / 2;
            int col1 = p + half + gap;
            int col2 = p;

            // The title is right-aligned, matching the right-to-left reading order. For the same
            // reason Host goes in the right column (col1) and Relay in the left one.
            dTitle.SetBounds(w - p - D(320), D(14), D(320), D(28));
            dHostL.SetBounds(col1, D(50), half, D(20));
            inHost.SetBounds(col1, D(72), half, D(38));
            dRelayL.SetBounds(col2, D(50), half, D(20));
            inRelay.SetBounds(col2, D(72), half, D(38));

            // key is long → give it the wider (right) cell; API next to it
            int keyW = (int)((fw - gap) * 0.58);
            int apiW = fw - gap - keyW;
            dKeyL.SetBounds(w - p - keyW, D(122), keyW, D(20));
            inKey.SetBounds(w - p - keyW, D(144), keyW, D(38));
            dApiL.SetBounds(p, D(122), apiW, D(20));
            inApi.SetBounds(p, D(144), apiW, D(38));

            btnApply.SetBounds(w - p - D(180), D(202), D(180), D(44));
            // The buttons are placed from right to left. Each one is placed relative to the Left
            // of the button to its right, with an 8-unit gap.
            btnEdit.SetBounds(btnApply.Left - D(8) - D(110), D(202), D(110), D(44));
            btnDelete.SetBounds(btnEdit.Left - D(8) - D(90), D(202), D(90), D(44));
        }

        private void LayoutOptions()
        {
            int w = optionsCard.Width, p = D(20), fw = w - 2 * p;
            oTitle.SetBounds(w - p - D(320), D(14), D(320), D(28));
            chkRestart.SetBounds(p, D(50), fw, D(26));
            oPathL.SetBounds(p, D(86), fw, D(20));
            btnBrowse.SetBounds(p, D(108), D(100), D(38));
            // The path box takes all the width to the right of the browse button and its 10-unit
            // gap.
            inPath.SetBounds(p + D(110), D(108), fw - D(110), D(38));
            btnHelperRemove.SetBounds(p, D(166), D(110), D(36));
            btnHelperInstall.SetBounds(p + D(118), D(166), D(190), D(36));
            // The helper label uses the space to the right of the two helper buttons, which end at
            // p + 308.
            lblHelper.SetBounds(p + D(318), D(162), fw - D(318), D(46));
        }

        // ------------------------------------------------------------------ theme

        private void UpdateThemeButtons()
        {
            // The button for the current theme is drawn as Primary and the other as Ghost.
            btnThemeDark.Kind = Theme.Dark ? BtnKind.Primary : BtnKind.Ghost;
            btnThemeLight.Kind = Theme.Dark ? BtnKind.Ghost : BtnKind.Primary;
        }

        private void SetTheme(bool dark)
        {
            // Choosing the theme already active does nothing, so nothing is saved or repainted.
            if (Theme.Dark == dark) return;
            Theme.Apply(dark);
            // Saved as "dark" or "light". The constructor treats anything other than "light" as
            // dark.
            data.Theme = dark ? "dark" : "light";
            Storage.Save(data);

            SuspendLayout();
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            leftArea.BackColor = Theme.Bg;
            // The list and the text inputs get an explicit ApplyTheme call. The rest are repainted
            // by Invalidate(true) below.
            list.ApplyTheme();
            foreach (var i in new[] { inHost, inRelay, inApi, inKey, inPath }) i.ApplyTheme();
            UpdateThemeButtons();
            // The title-bar colour needs a window handle, so this step is skipped until the handle
            // exists.
            if (IsHandleCreated) Native.DarkTitleBar(Handle, Theme.Dark);
            ResumeLayout(true);
            Invalidate(true);
            SetStatus(dark ? "تم تیره فعال شد." : "تم روشن فعال شد.", null);
        }

        // ------------------------------------------------------------------ helpers

        private void SetStatus(string text, bool? ok)
        {
            lblStatus.Text = text;
            // Maps the three-state flag: true gives Success, false gives Danger, and null gives
            // Muted.
            lblStatus.Tone = ok == true ? Tone.Success : ok == false ? Tone.Danger : Tone.Muted;
        }

        private Provider GetSelected()
        {
            var it = list.SelectedItem as ProviderItem;
            if (it == null) return null;
            // Finds the provider by name, not by list index. The first provider with that name is
            // returned, or null if none has it.
            return data.Providers.FirstOrDefault(p => p.Name == it.Name);
        }

        private void RefreshList(string select)
        {
            string keep = select;
            // When no name is given, the current selection is kept by name across the rebuild.
            if (keep == null && list.SelectedItem is ProviderItem) keep = ((ProviderItem)list.SelectedItem).Name;

            list.BeginUpdate();
            list.Items.Clear();
            int sel = -1;
            foreach (var p in data.Providers)
            {
                ServerConfig c; string err;
                // A config string that can't be decoded still gets a row, with "—" as its host.
                // The active flag compares names with data.Active.
                var item = new ProviderItem { Name = p.Name, Host = ConfigService.TryDecode(p.ConfigString, out c, out err) ? c.Host : "—", IsActive = p.Name == data.Active };
                int idx = list.Items.Add(item);
                if (p.Name == keep) sel = idx;
            }
            list.EndUpdate();
            // If the wanted name is not in the rebuilt list, nothing is selected.
            if (sel >= 0) list.SelectedIndex = sel;

            bool empty = list.Items.Count == 0;
            list.Visible = !empty;
            lblEmpty.Visible = empty;
        }

        private void ShowDetails()
        {
            Provider p = GetSelected();
            ServerConfig c; string err;
            // With no selection, or a config string that can't be decoded, all four fields are
            // cleared.
            if (p != null && ConfigService.TryDecode(p.ConfigString, out c, out err))
            {
                inHost.Text = c.Host; inRelay.Text = c.Relay; inApi.Text = c.Api; inKey.Text = c.Key;
            }
            else
            {
                inHost.Text = inRelay.Text = inApi.Text = inKey.Text = "";
            }
        }

        private void UpdateButtons()
        {
            // Apply, Edit and Delete need a selection and no running operation. Add needs only the
            // latter.
            bool has = list.SelectedItem != null && !busy;
            btnApply.Enabled = btnEdit.Enabled = btnDelete.Enabled = has;
            btnAdd.Enabled = !busy;
        }

        private void UpdateHelperLabel()
        {
            // The service is pinged only when it reports Running. Stopped and not-installed states
            // are labelled from State alone.
            var st = HelperClient.State();
            if (st == HelperState.Running)
            {
                string ver;
                bool ping = HelperClient.Ping(out ver);
                // A successful ping that reports any version other than "1.4.0" is labelled as an
                // older version. A failed ping falls through to the plain running message.
                if (ping && ver != "1.4.0")
                {
                    lblHelper.Tone = Tone.Success;
                    lblHelper.Text = "سرویس کمکی فعال است (نسخه قدیمی؛ برای به‌روزرسانی دکمه نصب را بزنید).";
                }
                else { lblHelper.Tone = Tone.Success; lblHelper.Text = "سرویس کمکی نصب و فعال است ✓"; }
            }
            else if (st == HelperState.Stopped)
            {
                lblHelper.Tone = Tone.Danger;
                lblHelper.Text = "سرویس کمکی نصب شده ولی متوقف است؛ دکمه نصب را بزنید.";
            }
            else
            {
                // Service not installed: the label says whether this process is already an
                // administrator, whether RustDesk needs admin rights at all, or whether a one-time
                // install is required.
                if (AdminAuth.IsProcessAdmin())
                {
                    lblHelper.Tone = Tone.Success;
                    lblHelper.Text = "برنامه با دسترسی ادمین اجرا شده است.";
                }
                else if (!ConfigService.NeedsAdmin())
                {
                    lblHelper.Tone = Tone.Muted;
                    lblHelper.Text = "RustDesk به‌صورت سرویس نصب نشده؛ دسترسی ادمین لازم نیست.";
                }
                else
                {
                    lblHelper.Tone = Tone.Muted;
                    lblHelper.Text = "سرویس کمکی نصب نشده است (یک بار نصب با ادمین لازم است).";
                }
            }
            // Removal is offered only when a service exists. Both buttons stay disabled while
            // busy.
            btnHelperRemove.Enabled = !busy && st != HelperState.NotInstalled;
            btnHelperInstall.Enabled = !busy;
        }

        /// <summary>
        /// Returns the names of all other providers. Passing null excludes nothing, while EditClick
        /// passes the provider's own name so that keeping it does not count as a clash.
        /// </summary>
        private HashSet<string> NamesExcept(string except)
        {
            var names = new HashSet<string>();
            foreach (var p in data.Providers) if (p.Name != except) names.Add(p.Name);
            return names;
        }

        // ------------------------------------------------------------------ actions

        private void AddClick()
        {
            using (var f = new AddProviderForm("", "", false, NamesExcept(null)))
            {
                // Cancelling the dialog leaves data and the list unchanged.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                var p = new Provider { Name = f.ProviderName, ConfigString = f.ConfigString };
                data.Providers.Add(p);
                Storage.Save(data);
                // Rebuilds the list and selects the new provider by its name.
                RefreshList(f.ProviderName);
                SetStatus("ارائه‌دهنده «" + f.ProviderName + "» به لیست اضافه شد.", true);
            }
        }

        private void EditClick()
        {
            if (busy) return;
            Provider p = GetSelected();
            if (p == null) return;
            // The old name is captured before the object is changed, so that data.Active can
            // follow a rename.
            string oldName = p.Name;
            using (var f = new AddProviderForm(p.Name, p.ConfigString, true, NamesExcept(p.Name)))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // The existing Provider object is changed in place, so its position in
                // data.Providers stays the same.
                p.Name = f.ProviderName;
                p.ConfigString = f.ConfigString;
                if (data.Active == oldName) data.Active = p.Name;
                Storage.Save(data);
                RefreshList(p.Name);
                ShowDetails();
                SetStatus("تغییرات «" + p.Name + "» ذخیره شد.", true);
            }
        }

        private void DeleteClick()
        {
            Provider p = GetSelected();
            if (p == null) return;
            // The default button is the second one (No). The RTL options match the right-to-left
            // text.
            DialogResult r = MessageBox.Show(this, "ارائه‌دهنده «" + p.Name + "» از لیست حذف شود؟", "تأیید حذف",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            if (r != DialogResult.Yes) return;
            data.Providers.Remove(p);
            // Deleting the active provider clears Active, so no row is marked active afterwards.
            if (data.Active == p.Name) data.Active = null;
            Storage.Save(data);
            // Passing null keeps the selection by name. The deleted name is no longer listed, so
            // the list ends up with nothing selected.
            RefreshList(null);
            ShowDetails();
            UpdateButtons();
            SetStatus("«" + p.Name + "» حذف شد.", null);
        }

        private void BrowseClick()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "انتخاب rustdesk.exe";
                dlg.Filter = "RustDesk|rustdesk.exe|All files|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    inPath.Text = dlg.FileName;
                    // The chosen path is saved and given to FindRustDesk as its hint on the next
                    // start.
                    data.ExePath = dlg.FileName;
                    Storage.Save(data);
                    SetStatus("مسیر RustDesk ذخیره شد.", true);
                }
            }
        }

        /// <summary>Launches this same program elevated (UAC) with the given argument, on a background thread,
        /// and invokes <paramref name="done"/> back on the UI thread.</summary>
        private void RunElevated(string arg, ElevatedDone done)
        {
            // The busy flag is set on the UI thread before work is queued, so a second click is
            // rejected at once.
            busy = true;
            UpdateButtons();
            Cursor = Cursors.AppStarting;
            string exe = Application.ExecutablePath;

            ThreadPool.QueueUserWorkItem(delegate
            {
                int code = -1; bool cancelled = false; string err = null;
                try
                {
                    // The "runas" verb shows the UAC prompt and requires UseShellExecute. The same
                    // executable is started with a single command-line argument.
                    var psi = new ProcessStartInfo(exe, arg) { UseShellExecute = true, Verb = "runas" };
                    using (Process p = Process.Start(psi))
                    {
                        // The worker thread blocks until the elevated instance exits. Its exit
                        // code becomes the result.
                        p.WaitForExit();
                        code = p.ExitCode;
                    }
                }
                catch (Win32Exception wex)
                {
                    // The code treats error 1223 as the user declining the UAC prompt. Any other
                    // failure keeps its message.
                    if (wex.NativeErrorCode == 1223) cancelled = true; else err = wex.Message;
                }
                catch (Exception ex) { err = ex.Message; }

                try
                {
                    // Moves back to the UI thread. The empty catch covers BeginInvoke failing when
                    // the form's handle is already gone.
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        // busy is cleared before done runs. This matters because ApplyClick's
                        // callback calls DoApply, which returns at once while busy is still true.
                        busy = false;
                        Cursor = Cursors.Default;
                        UpdateButtons();
                        UpdateHelperLabel();
                        done(code, cancelled, err);
                    }));
                }
                catch { }
            });
        }

        /// <summary>Installs the helper service (elevated). Calls <paramref name="after"/> with whether the user agreed and it succeeded.</summary>
        private void InstallHelper(Action<bool> after)
        {
            DialogResult agree = MessageBox.Show(this,
                "سرویس کمکی با دسترسی ادمین نصب می‌شود.\nویندوز یک بار نام کاربری و رمز ادمین را از شما می‌پرسد؛ بعد از آن کاربران عادی بدون رمز ادمین می‌توانند کانفیگ را اعمال کنند.\n\nادامه می‌دهید؟",
                "نصب سرویس کمکی", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            if (agree != DialogResult.Yes)
            {
                SetStatus("نصب سرویس کمکی لغو شد.", null);
                if (after != null) after(false);
                return;
            }
            SetStatus("در حال نصب سرویس کمکی...", null);
            // "--install" is handed to the elevated copy of this program. The callback turns its
            // outcome into a status message.
            RunElevated("--install", delegate(int code, bool cancelled, string err)
            {
                // Success requires that the prompt was accepted, that no exception occurred, and
                // that the exit code is 0.
                bool ok = !cancelled && err == null && code == 0;
                if (ok) SetStatus("سرویس کمکی با موفقیت نصب شد.", true);
                else if (cancelled) SetStatus("نصب لغو شد (تأیید ادمین داده نشد).", false);
                else { string why = err != null ? err : HelperInstaller.LastLogLine(); SetStatus("نصب سرویس کمکی انجام نشد. " + why, false); }
                // The callback runs for every outcome, with ok false for cancellation and for
                // failure.
                if (after != null) after(ok);
            });
        }

        private void InstallHelperClick()
        {
            if (busy) return;
            InstallHelper(null);
        }

        private void RemoveHelperClick()
        {
            if (busy) return;
            DialogResult ok = MessageBox.Show(this, "سرویس کمکی حذف شود؟ (نیاز به تأیید ادمین دارد)", "تأیید",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            if (ok != DialogResult.Yes) return;
            SetStatus("در حال حذف سرویس کمکی...", null);
            // Uses the same elevated path as install, with "--uninstall". Cancellation, success
            // and failure each get their own message.
            RunElevated("--uninstall", delegate(int code, bool cancelled, string err)
            {
                if (cancelled) SetStatus("حذف لغو شد.", false);
                else if (err == null && code == 0) SetStatus("سرویس کمکی حذف شد.", true);
                else SetStatus("حذف انجام نشد. " + (err != null ? err : HelperInstaller.LastLogLine()), false);
            });
        }

        private void ApplyClick()
        {
            if (busy) return;
            Provider p = GetSelected();
            if (p == null) return;

            ServerConfig cfg; string err;
            // A config string that can't be decoded stops here, and the decoder's error text is
            // shown.
            if (!ConfigService.TryDecode(p.ConfigString, out cfg, out err))
            {
                SetStatus(err, false);
                return;
            }

            // no admin needed unless RustDesk is installed as a service
            if (ConfigService.NeedsAdmin() && !AdminAuth.IsProcessAdmin() && HelperClient.State() != HelperState.Running)
            {
                // The apply continues only if the install succeeded. The captured p and cfg are
                // used, even if the selection changed in the meantime.
                InstallHelper(delegate(bool ok) { if (ok) DoApply(p, cfg); });
                return;
            }
            DoApply(p, cfg);
        }

        private void DoApply(Provider p, ServerConfig cfg)
        {
            // DoApply is also reached from the install callback, so it checks busy again itself.
            if (busy) return;
            busy = true;
            UpdateButtons();
            Cursor = Cursors.AppStarting;
            SetStatus("در حال اعمال کانفیگ...", null);

            // Form values are copied to locals here because controls must not be read from the
            // worker thread. An empty path box is passed as null.
            string exe = inPath.Text.Length == 0 ? null : inPath.Text;
            bool restart = chkRestart.Checked;
            // The name and config string are captured so that the completion records the provider
            // as it was when the apply started.
            string name = p.Name, cfgString = p.ConfigString;

            ThreadPool.QueueUserWorkItem(delegate
            {
                ApplyResult res;
                // Any exception becomes a failed ApplyResult, so the UI-thread completion below
                // always runs and clears busy.
                try { res = ConfigService.Apply(cfg, cfgString, exe, restart); }
                catch (Exception ex) { Diag.Error("apply", ex); res = new ApplyResult(false, ex.Message); }

                try
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        busy = false;
                        Cursor = Cursors.Default;
                        if (res.Success)
                        {
                            // Active is changed, saved and redrawn only on success. On failure the
                            // previously active provider stays marked.
                            data.Active = name;
                            Storage.Save(data);
                            RefreshList(name);
                        }
                        UpdateButtons();
                        UpdateHelperLabel();
                        // On success the message is prefixed with the provider's name. On failure
                        // Apply's message is shown as it is.
                        SetStatus(res.Success ? "«" + name + "»: " + res.Message : res.Message, res.Success);
                    }));
                }
                catch { }
            });
        }
    }
}
