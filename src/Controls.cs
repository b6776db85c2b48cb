/*
 * Custom-painted WinForms controls for a right-to-left interface, with colors and fonts taken from
 * Theme, plus a logo cache and a plain-text diagnostic log. Most controls set UserPaint,
 * OptimizedDoubleBuffer and a transparent BackColor so the parent shows through rounded corners.
 * They call Invalidate whenever a property that affects drawing changes. Rounded shapes come from
 * Gfx.RoundRect. DarkInput wraps a borderless TextBox in a RoundedPanel, and ProviderListBox draws
 * its ProviderItem rows itself. Diag.Init has to run before Log or Error write anything, since the
 * log path is null until then.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RDCM {
  /// <summary>
  /// Applies the dark or light title bar once the window handle exists, and again whenever the
  /// handle is recreated.
  /// </summary>
  public class DarkForm : Form {
    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      Native.DarkTitleBar(this.Handle, Theme.Dark);
    }
  }
  public class RoundedPanel : Panel {
    /// <summary>
    /// IsField picks the field fill over the card fill; HasFocusRing picks the accent border over
    /// the line color.
    /// </summary>
    public bool IsField; public bool HasFocusRing; public int Radius = Theme.D(14);
    public RoundedPanel() { this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); this.BackColor = Color.Transparent; }
    protected override void OnPaint(PaintEventArgs e) {
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      // Width - 1 and Height - 1 keep the pen's right and bottom edges inside the client area.
      Rectangle r = new Rectangle(0, 0, this.Width - 1, this.Height - 1);
      using (GraphicsPath gp = Gfx.RoundRect(r, Radius)) {
        using (SolidBrush b = new SolidBrush(IsField ? Theme.Field : Theme.Card))
        using (Pen p = new Pen(HasFocusRing ? Theme.Accent : Theme.Line)) {
          e.Graphics.FillPath(b, gp); e.Graphics.DrawPath(p, gp);
        }
      }
    }
  }
  /// <summary>
  /// Label drawn with TextRenderer in its Tone color; it takes no tab stop and defaults to
  /// right-aligned, right-to-left text.
  /// </summary>
  public class TLabel : Control {
    public TLabel() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Color.Transparent; Font = Theme.F(9.5f); TabStop = false; }
    public bool Wrap;
    public TAlign Align = TAlign.Right;
    public bool Rtl = true;
    Tone tone;
    public Tone Tone { get { return tone; } set { tone = value; Invalidate(); } }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
      // EndEllipsis trims overflowing text, and NoPrefix shows '&' literally instead of as a
      // mnemonic. Unwrapped text stays on one vertically centered line.
      TextFormatFlags f = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
      if (Wrap) f |= TextFormatFlags.WordBreak; else f |= TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
      if (Rtl) f |= TextFormatFlags.RightToLeft;
      if (Align == TAlign.Right) f |= TextFormatFlags.Right;
      else if (Align == TAlign.Center) f |= TextFormatFlags.HorizontalCenter;
      else f |= TextFormatFlags.Default;
      TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Theme.ToneColor(tone), f);
    }
  }
  public class TCheck : Control {
    bool isChecked; public event EventHandler CheckedChanged;
    public TCheck() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Color.Transparent; Font = Theme.F(9.5f); Cursor = Cursors.Hand; }
    /// <summary>
    /// Setting the same value does nothing; only a real change repaints and raises CheckedChanged,
    /// including changes made in code.
    /// </summary>
    public bool Checked { get { return isChecked; } set { if (isChecked != value) { isChecked = value; Invalidate(); if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); } } }
    /// <summary>
    /// A click toggles through the property, so CheckedChanged fires before the Click handlers run.
    /// </summary>
    protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
      // The box sits at the right edge, vertically centered, for the right-to-left layout; the
      // text fills the width to its left minus a gap.
      int sz = Theme.D(20); Rectangle box = new Rectangle(Width - sz - 1, (Height - sz) / 2, sz, sz);
      using (GraphicsPath gp = Gfx.RoundRect(box, Theme.D(5)))
      using (SolidBrush b = new SolidBrush(isChecked ? Theme.Accent : Theme.Field))
      using (Pen p = new Pen(isChecked ? Theme.Accent : Theme.Line)) {
        g.FillPath(b, gp); g.DrawPath(p, gp);
      }
      if (isChecked) {
        using (Pen p = new Pen(Color.White, Math.Max(2f, Theme.D(2)))) {
          p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
          // Check-mark points are integer fractions of the box size; with sz = 20 they fall at
          // (4,10), (8,14) and (15,6) from the box corner.
          g.DrawLines(p, new Point[] { new Point(box.X + sz * 22 / 100, box.Y + sz * 52 / 100),
                                       new Point(box.X + sz * 43 / 100, box.Y + sz * 72 / 100),
                                       new Point(box.X + sz * 78 / 100, box.Y + sz * 30 / 100) });
        }
      }
      Rectangle tr = new Rectangle(0, 0, Width - sz - Theme.D(10), Height);
      TextRenderer.DrawText(g, this.Text, Font, tr, Theme.Text, TextFormatFlags.RightToLeft | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
  }
  /// <summary>
  /// Rounded button whose fill and text colors follow Kind and the enabled, pressed and hovered
  /// states; it is not selectable, so it never takes keyboard focus.
  /// </summary>
  public class FlatButton : Control {
    BtnKind kind; bool hover, down;
    public FlatButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true); SetStyle(ControlStyles.Selectable, false); BackColor = Color.Transparent; Font = Theme.F(9.5f, FontStyle.Bold); Cursor = Cursors.Hand; }
    public BtnKind Kind { get { return kind; } set { kind = value; Invalidate(); } }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears down, so dragging out while pressed doesn't leave the button drawn
    /// pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    /// <summary>
    /// Blends each channel linearly from a (t = 0) to b (t = 1), truncating and dropping alpha so
    /// the result is opaque. For example, black toward white at 0.10 gives 25 per channel.
    /// </summary>
    static Color Mix(Color a, Color b, float t) { return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t)); }
    protected override void OnPaint(PaintEventArgs e) {
      Color bg, fg;
      switch (kind) {
        case BtnKind.Ghost: bg = Theme.Field; fg = Theme.Text; break;
        case BtnKind.Danger: bg = Theme.DangerBg; fg = Theme.DangerText; break;
        default: bg = Theme.Accent; fg = Color.White; break;
      }
      // Disabled wins over pressed, which wins over hover. Pressing blends 20% toward black; hover
      // lightens in the dark theme and darkens slightly in the light one.
      if (!Enabled) { bg = Mix(bg, Theme.Card, 0.6f); fg = Mix(fg, Theme.Card, 0.55f); }
      else if (down) bg = Mix(bg, Color.Black, 0.2f);
      else if (hover) bg = Mix(bg, Theme.Dark ? Color.White : Color.Black, Theme.Dark ? 0.10f : 0.06f);
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
      using (GraphicsPath gp = Gfx.RoundRect(r, Theme.D(10)))
      using (SolidBrush b = new SolidBrush(bg)) {
        e.Graphics.FillPath(b, gp);
        // Only the ghost style in the light theme gets an outline.
        if (kind == BtnKind.Ghost && !Theme.Dark) using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawPath(p, gp);
      }
      TextRenderer.DrawText(e.Graphics, this.Text, Font, ClientRectangle, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.RightToLeft);
    }
  }
  /// <summary>
  /// Rounded field hosting a borderless TextBox, drawing the accent ring while the box has focus.
  /// </summary>
  public class DarkInput : RoundedPanel {
    public TextBox Box; bool multiline;
    public DarkInput(bool multiline, bool ltr) {
      this.multiline = multiline; Radius = Theme.D(10); IsField = true;
      Box = new TextBox(); Box.BorderStyle = BorderStyle.None; Box.Font = Theme.F(10f);
      Box.Multiline = multiline;
      if (multiline) { Box.ScrollBars = ScrollBars.Vertical; Box.WordWrap = true; }
      Box.RightToLeft = ltr ? RightToLeft.No : RightToLeft.Yes;
      Box.GotFocus += delegate { HasFocusRing = true; Invalidate(); };
      Box.LostFocus += delegate { HasFocusRing = false; Invalidate(); };
      Controls.Add(Box);
      ApplyTheme();
    }
    public void ApplyTheme() { Box.BackColor = Theme.Field; Box.ForeColor = Theme.Text; Invalidate(); }
    /// <summary>
    /// Text reads and writes the inner box; while Box is still null it reads as empty and writes
    /// are dropped.
    /// </summary>
    public override string Text { get { return Box == null ? string.Empty : Box.Text; } set { if (Box != null) Box.Text = value; } }
    public bool ReadOnly { get { return Box.ReadOnly; } set { Box.ReadOnly = value; ApplyTheme(); } }
    public bool Password { get { return Box.UseSystemPasswordChar; } set { Box.UseSystemPasswordChar = value; } }
    /// <summary>
    /// Single-line boxes keep their own font-based height and are centered vertically; multiline
    /// boxes fill the padded area. Widths and heights never go below 10.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e) {
      base.OnLayout(e);
      if (Box == null) return;
      int pad = Theme.D(12);
      if (multiline) { Box.SetBounds(pad, Theme.D(9), Math.Max(10, Width - 2 * pad), Math.Max(10, Height - Theme.D(18))); }
      else { Box.SetBounds(pad, Math.Max(0, (Height - Box.Height) / 2), Math.Max(10, Width - 2 * pad), Box.Height); }
    }
  }
  public class ProviderListBox : ListBox {
    /// <summary>
    /// Index of the row under the mouse, -1 when none; a repaint happens only when it changes.
    /// </summary>
    int hoverIndex = -1;
    public ProviderListBox() { DrawMode = DrawMode.OwnerDrawFixed; BorderStyle = BorderStyle.None; IntegralHeight = false; ItemHeight = Theme.D(58); this.DoubleBuffered = true; ApplyTheme(); }
    public void ApplyTheme() { this.BackColor = Theme.Card; Invalidate(); }
    /// <summary>
    /// IndexFromPoint gives -1 over the empty area below the last row, which clears the hover
    /// highlight.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); int i = IndexFromPoint(e.Location); if (i != hoverIndex) { hoverIndex = i; Invalidate(); } }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hoverIndex != -1) { hoverIndex = -1; Invalidate(); } }
    protected override void OnDrawItem(DrawItemEventArgs e) {
      // Skips out-of-range indices and any item that is not a ProviderItem.
      if (e.Index < 0 || e.Index >= Items.Count) return;
      ProviderItem pi = Items[e.Index] as ProviderItem; if (pi == null) return;
      Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
      using (SolidBrush back = new SolidBrush(Theme.Card)) g.FillRectangle(back, e.Bounds);
      // The row is inset from the item bounds, leaving gaps between highlighted rows.
      Rectangle row = new Rectangle(e.Bounds.X + Theme.D(2), e.Bounds.Y + Theme.D(3), e.Bounds.Width - Theme.D(5), e.Bounds.Height - Theme.D(7));
      bool selected = (e.State & DrawItemState.Selected) != 0; bool hov = e.Index == hoverIndex;
      // Selected rows get the soft accent fill and an accent outline; a row that is only hovered
      // gets the hover fill.
      if (selected || hov) {
        using (GraphicsPath gp = Gfx.RoundRect(row, Theme.D(10)))
        using (SolidBrush b = new SolidBrush(selected ? Theme.AccentSoft : Theme.Hover)) {
          g.FillPath(b, gp);
          if (selected) using (Pen p = new Pen(Theme.Accent)) g.DrawPath(p, gp);
        }
      }
      int pad = Theme.D(12); int x = row.X + pad;
      // Active providers get a badge at the row's left start, and x moves past it so the name and
      // host don't overlap it.
      if (pi.IsActive) {
        Rectangle bd = new Rectangle(x, row.Y + (row.Height - Theme.D(22)) / 2, Theme.D(46), Theme.D(22));
        using (GraphicsPath gp = Gfx.RoundRect(bd, Theme.D(8)))
        using (SolidBrush b = new SolidBrush(Theme.SuccessBg)) g.FillPath(b, gp);
        TextRenderer.DrawText(g, "فعال", Theme.F(8.5f, FontStyle.Bold), bd, Theme.SuccessText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.RightToLeft);
        x += Theme.D(54);
      }
      int w = row.Right - pad - x;
      Rectangle nameR = new Rectangle(x, row.Y + Theme.D(6), w, Theme.D(24));
      Rectangle hostR = new Rectangle(x, row.Y + Theme.D(30), w, Theme.D(20));
      TextRenderer.DrawText(g, pi.Name, Theme.F(10.5f, FontStyle.Bold), nameR, Theme.Text, TextFormatFlags.RightToLeft | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
      // The host is drawn right-aligned but without the right-to-left flag, keeping its characters
      // in left-to-right order.
      TextRenderer.DrawText(g, pi.Host, Theme.F(8.5f), hostR, Theme.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
  }
  /// <summary>
  /// Accent-colored, underlined left-to-right label that opens Url through the shell on click; any
  /// failure to open it is ignored.
  /// </summary>
  public class TLink : TLabel {
    public string Url = string.Empty;
    public TLink() { this.Tone = Tone.Accent; Rtl = false; Align = TAlign.Right; Cursor = Cursors.Hand; Font = new Font("Segoe UI", 10f, FontStyle.Underline); }
    protected override void OnClick(EventArgs e) { base.OnClick(e); try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Url) { UseShellExecute = true }); } catch { } }
  }
  public static class Logos {
    /// <summary>
    /// One cached copy per theme; a failed load leaves null, so the next Get tries again.
    /// </summary>
    static Image white;
    static Image dark;
    /// <summary>
    /// Copies the decoded image into a new Bitmap so the resource stream can be closed, since
    /// Image.FromStream needs its stream kept open. Returns null when the resource is absent or
    /// unreadable.
    /// </summary>
    static Image Load(string name) {
      try {
        using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
          if (s == null) return null;
          using (Image img = Image.FromStream(s)) return new Bitmap(img);
        }
      } catch { return null; }
    }
    /// <summary>
    /// The dark theme uses the white logo, and the light theme the dark one.
    /// </summary>
    public static Image Get(bool darkTheme) {
      if (darkTheme) { if (white == null) white = Load("logo_white.png"); return white; }
      if (dark == null) dark = Load("logo_dark.png");
      return dark;
    }
  }
  public class LogoBox : Control {
    public LogoBox() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = Color.Transparent;
    }
    protected override void OnPaint(PaintEventArgs e) {
      Image img = Logos.Get(Theme.Dark);
      // Nothing is drawn when no logo could be loaded or the control has no area.
      if (img == null || Width <= 0 || Height <= 0) return;
      // Fits and centers the logo: a 400x100 image in a 200x100 control gives scale min(0.5, 1) =
      // 0.5, so it is drawn 200x50 at (0, 25).
      float scale = Math.Min((float)Width / img.Width, (float)Height / img.Height);
      int w = (int)(img.Width * scale), h = (int)(img.Height * scale);
      e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
      e.Graphics.DrawImage(img, (Width - w) / 2, (Height - h) / 2, w, h);
    }
  }
  public static class Diag {
    static string path;
    public static string LogPath { get { return path; } }
    /// <summary>
    /// Empties any earlier log in the temp folder and writes a start line. If the file can't be
    /// created, path stays null and all later logging is skipped.
    /// </summary>
    public static void Init() {
      try { path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RustDeskConfigManager.log"); System.IO.File.WriteAllText(path, string.Empty); }
      catch { path = null; }
      Log("start " + DateTime.Now + " | OS " + Environment.OSVersion + " | CLR " + Environment.Version);
    }
    /// <summary>
    /// Each line gets a millisecond timestamp; write errors are swallowed, so logging never throws.
    /// </summary>
    public static void Log(string message) { if (path == null) return; try { System.IO.File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message + "\r\n"); } catch { } }
    /// <summary>
    /// Logs the exception's full ToString, including its stack trace.
    /// </summary>
    public static void Error(string where, Exception ex) { Log("ERROR in " + where + ": " + ex); }
  }
}
