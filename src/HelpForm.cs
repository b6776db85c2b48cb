/*
 * Builds a modal help dialog whose scrolling body is generated from GuideData.Sections. Each
 * section is a string array: element 0 is the heading and the later elements are lines. A line
 * starting with "@" is shown without the "@" in Consolas, left-to-right. Any other line is wrapped
 * body text. BuildContent first measures every line to size a RoundedPanel card, then places the
 * labels with those same heights. It stacks the cards vertically and sets the panel's scroll
 * height to their total.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RDCM
{
    public class HelpForm : DarkForm
    {
        public HelpForm()
        {
            Text = "راهنمای برنامه";
            Font = Theme.F(9.5f);
            BackColor = Theme.Bg;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The width is fixed, but the height is capped at the primary screen's working area
            // minus a margin so the dialog fits on short screens.
            ClientSize = new Size(D(780), Math.Min(D(680), wa.Height - D(80)));

            int pad = D(24);
            var title = new TLabel();
            title.Text = "راهنمای استفاده از برنامه";
            title.Font = Theme.F(15f, FontStyle.Bold);
            title.SetBounds(pad, D(12), ClientSize.Width - 2 * pad, D(38));
            Controls.Add(title);

            var btnOk = new FlatButton();
            btnOk.Text = "بستن";
            // The button is anchored to the bottom of the size computed above; the content panel
            // ends D(70) above the bottom, leaving a D(14) gap over the button.
            btnOk.SetBounds(pad, ClientSize.Height - D(56), D(130), D(40));
            Controls.Add(btnOk);
            btnOk.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };

            var content = new Panel();
            content.BackColor = Theme.Bg;
            content.AutoScroll = true;
            content.SetBounds(pad, D(56), ClientSize.Width - 2 * pad, ClientSize.Height - D(56) - D(70));
            Controls.Add(content);

            // This must run after the content bounds are set, because BuildContent reads
            // panel.ClientSize.
            BuildContent(content);
        }

        static int D(int v) { return Theme.D(v); }

        void BuildContent(Panel panel)
        {
            int sbw = SystemInformation.VerticalScrollBarWidth;
            // Cards leave room for a vertical scroll bar so it does not cover their right edge
            // once the content overflows.
            int cardW = panel.ClientSize.Width - sbw - D(4);
            int pad = D(18);
            int y = 0;
            int idx = 1;
            foreach (var section in GuideData.Sections)
            {
                Font hFont = Theme.F(12f, FontStyle.Bold);
                Font tFont = Theme.F(10f);
                Font mono = new Font("Consolas", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
                int textW = cardW - 2 * pad;

                // Index 0 stays unused because the heading has a fixed height.
                int[] heights = new int[section.Length];
                // A block starts with the top pad plus a D(34) heading row.
                int blockH = pad + D(34);
                for (int i = 1; i < section.Length; i++)
                {
                    string line = section[i];
                    // Code lines get a fixed height and are not measured, since they are not
                    // wrapped.
                    if (line.StartsWith("@")) heights[i] = D(26);
                    else
                    {
                        // The height is measured at the text width with word-break and
                        // right-to-left flags; 100000 leaves the height effectively unbounded, and
                        // D(10) adds slack.
                        Size sz = TextRenderer.MeasureText(line, tFont,
                            new Size(textW, 100000), TextFormatFlags.WordBreak | TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.NoPrefix);
                        heights[i] = sz.Height + D(10);
                    }
                    // Each line adds its height plus a D(2) gap; the placement loop below advances
                    // cy by the same amounts, so the two loops must stay in step.
                    blockH += heights[i] + D(2);
                }
                // The bottom padding is reduced by D(4) because the heading and lines are shifted
                // up by D(4).
                blockH += pad - D(4);

                var card = new RoundedPanel();
                card.SetBounds(0, y, cardW, blockH);
                panel.Controls.Add(card);

                var head = new TLabel();
                // Headings are numbered from 1, for example "1.  " followed by the section title.
                head.Text = idx + ".  " + section[0];
                head.Font = hFont;
                head.Tone = Tone.Accent;
                head.SetBounds(pad, pad - D(4), textW, D(30));
                card.Controls.Add(head);

                // Lines start D(4) higher than the measured offset, matching the heading's upward
                // shift.
                int cy = pad + D(34) - D(4);
                for (int i = 1; i < section.Length; i++)
                {
                    var line = new TLabel();
                    string text = section[i];
                    if (text.StartsWith("@"))
                    {
                        line.Text = text.Substring(1);
                        line.Font = mono;
                        line.Rtl = false;
                        line.Align = TAlign.Right;
                        line.Tone = Tone.Text;
                    }
                    else
                    {
                        line.Text = text;
                        line.Font = tFont;
                        line.Wrap = true;
                    }
                    line.SetBounds(pad, cy, textW, heights[i]);
                    card.Controls.Add(line);
                    cy += heights[i] + D(2);
                }

                y += blockH + D(12);
                idx++;
            }
            // The scroll height is the running y, which includes the D(12) gap after the last
            // card.
            panel.AutoScrollMinSize = new Size(0, y);
        }
    }
}
