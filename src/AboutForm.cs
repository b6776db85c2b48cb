/*
 * Builds a fixed-size modal About dialog with a centred title, a rounded panel holding the logo, a
 * rounded card and a close button. The card shows the program name, the version, a separator and a
 * four-row table with captions on the right and values on the left. Every control is placed with
 * absolute SetBounds coordinates passed through D, so block positions, row offsets and the client
 * height depend on one another. Moving one block means checking the blocks around it. The close
 * button ends the dialog with DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RDCM
{
    public class AboutForm : DarkForm
    {
        public AboutForm()
        {
            Text = "درباره ما";
            Font = Theme.F(9.5f);
            BackColor = Theme.Bg;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(D(500), D(566));

            int pad = D(24);
            // w is the width shared by all top-level blocks: the client width minus pad on each
            // side.
            int w = ClientSize.Width - 2 * pad;

            var title = new TLabel();
            title.Text = "درباره ما";
            title.Font = Theme.F(15f, FontStyle.Bold);
            title.Align = TAlign.Center;
            title.SetBounds(pad, D(14), w, D(36));
            Controls.Add(title);

            // لوگو به‌جای آیکن
            var logoHost = new RoundedPanel();
            logoHost.SetBounds(pad, D(58), w, D(130));
            Controls.Add(logoHost);
            var logo = new LogoBox();
            // These coordinates are inside logoHost, not the form: 24 in from each side (hence w -
            // D(48)) and 16 down, and the 98-high box fits within the host's 130.
            logo.SetBounds(D(24), D(16), w - D(48), D(98));
            logoHost.Controls.Add(logo);

            // کارت مشخصات
            var card = new RoundedPanel();
            // In unscaled units the card starts below logoHost (58 + 130 = 188) and must hold the
            // last table row: firstRow 92 + 3 * 42 = 218, plus a 30-high row gives 248, inside the
            // 276 height.
            card.SetBounds(pad, D(202), w, D(276));
            Controls.Add(card);

            var progName = new TLabel();
            progName.Text = "مدیریت کانفیگ سرور RustDesk";
            progName.Font = Theme.F(12f, FontStyle.Bold);
            progName.Align = TAlign.Center;
            progName.SetBounds(D(16), D(14), w - D(32), D(28));
            card.Controls.Add(progName);

            var ver = new TLabel();
            ver.Text = "نسخه 1.4.0";
            ver.Tone = Tone.Muted;
            ver.Align = TAlign.Center;
            ver.SetBounds(D(16), D(42), w - D(32), D(22));
            card.Controls.Add(ver);

            var sep = new Panel();
            sep.BackColor = Theme.Line;
            sep.SetBounds(D(20), D(76), w - D(40), 1);
            card.Controls.Add(sep);

            // جدول اطلاعات: برچسب‌ها در راست، مقدار در چپ همان سطر
            string[] labels = { "تلفن :", "وبسایت :", "طراح :", "ایمیل :" };
            int colLabelW = D(84);
            int padH = D(22);
            int rowH = D(42);
            int firstRow = D(92);
            // The value column is whatever width is left after the caption column, both side
            // paddings and a D(10) gap between the two columns.
            int valueW = w - 2 * padH - colLabelW - D(10);

            // Caption i goes on row i, so this array order must match the rows the value controls
            // use below: phone 0, website 1, designer 2, email 3.
            for (int i = 0; i < labels.Length; i++)
            {
                var lab = new TLabel();
                lab.Text = labels[i];
                lab.Tone = Tone.Muted;
                lab.Font = Theme.F(10f, FontStyle.Bold);
                // Captions start at w - padH - colLabelW, which keeps them flush against the
                // card's right padding for right-to-left reading.
                lab.SetBounds(w - padH - colLabelW, firstRow + i * rowH, colLabelW, D(30));
                card.Controls.Add(lab);
            }

            int valueX = padH;
            // Phone and designer are plain text from Value, while website and email are TLink
            // controls whose Url is set separately from the text they show.
            Control phone = Value("000-00000", false);
            phone.SetBounds(valueX, firstRow, valueW, D(30)); card.Controls.Add(phone);
            var website = new TLink();
            website.Text = "https://www.company.example/";
            website.Url = "https://www.company.example/";
            website.SetBounds(valueX, firstRow + rowH, valueW, D(30));
            card.Controls.Add(website);
            Control designer = Value("سارا نمونه", true);
            designer.SetBounds(valueX, firstRow + 2 * rowH, valueW, D(30)); card.Controls.Add(designer);
            var email = new TLink();
            email.Text = "designer@mail.example";
            // The shown text is the bare address; only the Url carries the mailto: scheme.
            email.Url = "mailto:designer@mail.example";
            email.SetBounds(valueX, firstRow + 3 * rowH, valueW, D(30));
            card.Controls.Add(email);

            var btnOk = new FlatButton();
            btnOk.Text = "بستن";
            // Centres the button: the left edge is pad plus half of the space the button leaves
            // free in w.
            btnOk.SetBounds(pad + (w - D(150)) / 2, D(498), D(150), D(44));
            Controls.Add(btnOk);
            btnOk.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
        }

        static int D(int v) { return Theme.D(v); }
        /// <summary>
        /// Builds a right-aligned value label; the rtl flag is false for the digit-only phone value
        /// and true for the Persian name.
        /// </summary>
        static TLabel Value(string text, bool rtl)
        {
            return new TLabel { Text = text, Rtl = rtl, Align = TAlign.Right, Font = Theme.F(10f) };
        }
    }
}
