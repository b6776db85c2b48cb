/*
 * Shows a modal dialog for adding or editing a provider, made of a name and a server configuration
 * string. Each change to the config text runs UpdatePreview, which decodes it with
 * ConfigService.TryDecode. lblPreview then shows the decoded host in the success tone or the
 * decode error in the danger tone. Fail reuses the same label for validation messages. OkClick
 * cleans and checks the input, and only after every check passes does it fill the public
 * ProviderName and ConfigString and close with OK. Callers read those two fields after ShowDialog
 * returns OK; on cancel they stay empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RDCM
{
    public class AddProviderForm : DarkForm
    {
        DarkInput inName, inConfig;
        TLabel lblPreview;
        FlatButton btnOk, btnCancel, btnPaste, btnClear;
        /// <summary>
        /// Names already in use. If the set contains the name currently being edited, saving
        /// without renaming fails as a duplicate.
        /// </summary>
        HashSet<string> taken;

        /// <summary>
        /// These stay empty until OkClick succeeds.
        /// </summary>
        public string ProviderName = string.Empty;
        public string ConfigString = string.Empty;

        public AddProviderForm(string name, string config, bool edit,
            HashSet<string> takenNames)
        {
            // A null set becomes an empty one, so every non-empty name passes the duplicate check.
            taken = takenNames ?? new HashSet<string>();
            Text = edit ? "ویرایش ارائه‌دهنده" : "افزودن ارائه‌دهنده";
            Font = Theme.F(9.5f);
            BackColor = Theme.Bg;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(D(540), D(450));

            int pad = D(24);
            int w = ClientSize.Width - 2 * pad;

            var lblTitle = new TLabel();
            lblTitle.Text = edit ? "ویرایش ارائه‌دهنده" : "افزودن ارائه‌دهنده جدید";
            lblTitle.Font = Theme.F(14f, FontStyle.Bold);
            lblTitle.SetBounds(pad, D(16), w, D(34));
            Controls.Add(lblTitle);

            var lblName = new TLabel { Text = "نام ارائه‌دهنده", Tone = Tone.Muted };
            lblName.SetBounds(pad, D(62), w, D(20));
            Controls.Add(lblName);
            inName = new DarkInput(false, false);
            inName.SetBounds(pad, D(84), w, D(40));
            Controls.Add(inName);

            var lblCfg = new TLabel { Text = "رشته کانفیگ سرور (در صورت طولانی بودن می‌توانید اسکرول کنید)", Tone = Tone.Muted };
            lblCfg.SetBounds(pad, D(136), w, D(20));
            Controls.Add(lblCfg);
            inConfig = new DarkInput(true, true);
            inConfig.SetBounds(pad, D(158), w, D(130));
            Controls.Add(inConfig);
            inConfig.Box.TextChanged += (a, b) => UpdatePreview();

            btnPaste = new FlatButton();
            btnPaste.Kind = BtnKind.Ghost;
            btnPaste.Text = "چسباندن";
            btnPaste.SetBounds(pad + w - D(110), D(300), D(110), D(34));
            Controls.Add(btnPaste);
            // The pasted text is trimmed and replaces the whole field; any clipboard exception is
            // swallowed, which leaves the field unchanged.
            btnPaste.Click += (a, b) => { try { if (Clipboard.ContainsText()) inConfig.Text = Clipboard.GetText().Trim(); } catch { } };

            btnClear = new FlatButton();
            btnClear.Kind = BtnKind.Ghost;
            btnClear.Text = "پاک کردن";
            // Places the clear button to the left of the paste button with a D(8) gap.
            btnClear.SetBounds(pad + w - D(110) - D(8) - D(100), D(300), D(100), D(34));
            Controls.Add(btnClear);
            btnClear.Click += (a, b) => { inConfig.Text = string.Empty; inConfig.Box.Focus(); };

            lblPreview = new TLabel();
            // The preview fills the row left of the two buttons: w - D(228) leaves room for 110 +
            // 8 + 100 plus a 10 gap.
            lblPreview.SetBounds(pad, D(300), w - D(228), D(34));
            Controls.Add(lblPreview);
            lblPreview.Align = TAlign.Left;
            lblPreview.Rtl = false;

            btnOk = new FlatButton();
            btnOk.Text = edit ? "ذخیره تغییرات" : "افزودن به لیست";
            btnOk.SetBounds(pad + w - D(170), D(388), D(170), D(42));
            Controls.Add(btnOk);
            btnCancel = new FlatButton();
            btnCancel.Kind = BtnKind.Ghost;
            btnCancel.Text = "انصراف";
            btnCancel.SetBounds(pad + w - D(170) - D(10) - D(110), D(388), D(110), D(42));
            Controls.Add(btnCancel);
            btnOk.Click += OkClick;
            btnCancel.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };

            inName.Text = name ?? string.Empty;
            inConfig.Text = config ?? string.Empty;
            // This explicit call makes the preview match the initial text, whether or not setting
            // Text above raised TextChanged.
            UpdatePreview();
        }

        static int D(int v) { return Theme.D(v); }

        void UpdatePreview()
        {
            // Empty or whitespace-only config clears the preview instead of showing a decode
            // error, so a new dialog opens with no message.
            if (inConfig.Text.Trim().Length == 0) { lblPreview.Text = string.Empty; return; }
            ServerConfig srv; string err;
            // The preview decodes the text as typed, while OkClick decodes it only after stripping
            // whitespace.
            if (ConfigService.TryDecode(inConfig.Text, out srv, out err))
            {
                // The success line is Latin text, so Rtl is off; error messages are Persian, so
                // Rtl is on.
                lblPreview.Tone = Tone.Success; lblPreview.Rtl = false; lblPreview.Align = TAlign.Right;
                lblPreview.Text = "Host: " + srv.Host + "  ✓";
            }
            else { lblPreview.Tone = Tone.Danger; lblPreview.Rtl = true; lblPreview.Align = TAlign.Right; lblPreview.Text = err; }
        }

        /// <summary>
        /// Fail writes into the same label as the preview, so the next config edit replaces the
        /// message.
        /// </summary>
        void Fail(string msg)
        {
            lblPreview.Tone = Tone.Danger; lblPreview.Rtl = true; lblPreview.Align = TAlign.Right; lblPreview.Text = msg;
        }

        void OkClick(object s, EventArgs e)
        {
            // Checks run in order (empty name, duplicate, decode), and the first failure is shown
            // while the dialog stays open; the duplicate test uses the cleaned name and the
            // comparer of the set the caller passed.
            string name = Storage.Clean(inName.Text);
            // Removes every whitespace character, line breaks included, so "abc\n def" becomes
            // "abcdef"; this compacted form is what gets decoded and returned.
            string cfg = Regex.Replace(inConfig.Text, @"\s+", string.Empty);
            if (name.Length == 0) { Fail("نام ارائه‌دهنده را وارد کنید."); return; }
            if (taken.Contains(name)) { Fail("این نام قبلاً در لیست وجود دارد."); return; }
            ServerConfig srv; string err;
            if (!ConfigService.TryDecode(cfg, out srv, out err)) { Fail(err); return; }
            ProviderName = name; ConfigString = cfg;
            DialogResult = DialogResult.OK; Close();
        }
    }
}
