/*
 * Lists windows, shows a still of the selected one scaled into a panel, and lets the user drag a
 * rectangle over it; on release the rectangle is mapped back to the still's pixels and handed with
 * the window to the done callback, after which the form closes. Changing the selection runs
 * LoadShot, which replaces the still. Draw recomputes scale and the offset ox on every paint, and
 * the mouse handlers and Mark rely on the values from the last paint. A click without a real drag,
 * a double click or the whole button passes the full still size instead.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZenreRel {
    /// <summary>出す小窓を選ぶ。「絵」で窓を見て、映したい所を四角で囲む（囲むと作る）。</summary>
    internal class Picker : Form {
        static readonly Color Ink = Color.FromArgb(40, 34, 30), Paper = Color.FromArgb(255, 253, 248), Amber = Color.FromArgb(245, 158, 11), Soft = Color.FromArgb(120, 112, 104);
        public readonly ListBox list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None };
        public readonly Panel pic = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(236, 230, 220), Cursor = Cursors.Cross };
        readonly Label hint = new Label { Dock = DockStyle.Top, Height = 46, Padding = new Padding(12, 6, 8, 0), ForeColor = Ink, Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold) };
        readonly Button whole = new Button { Text = "窓まるごと映す", AutoSize = true, Height = 30 };
        readonly Button again = new Button { Text = "↻ 一覧を新しく", AutoSize = true, Height = 30 };
        public Bitmap shot;
        /// <summary>
        /// scale and ox are written only in Draw, so before the first paint they are 1 and (0,0).
        /// </summary>
        double scale = 1; Point ox;
        /// <summary>
        /// drag is kept in panel coordinates, not source pixels; Draw shows it only while its width
        /// is above zero.
        /// </summary>
        Rectangle drag; bool dragging; Point start;
        readonly Action<WinInfo, Box> done;
        /// <summary>
        /// Zero means no filter; any other value makes Fill list only the window with that handle.
        /// </summary>
        readonly IntPtr fixedWin;

        public Picker(Action<WinInfo, Box> done, IntPtr only) {
            this.done = done; fixedWin = only;
            Text = "ネコ小窓 - 映す所を選ぶ"; Font = new Font("Yu Gothic UI", 9.5f);
            ClientSize = new Size(1000, 620); MinimumSize = new Size(640, 400);
            StartPosition = FormStartPosition.CenterScreen; BackColor = Paper; KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            var left = new Panel { Dock = DockStyle.Left, Width = 300, Padding = new Padding(8, 0, 0, 8) };
            var btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(0, 4, 0, 0) };
            btns.Controls.AddRange(new Control[] { again, whole });
            left.Controls.Add(list);
            left.Controls.Add(btns);
            left.Controls.Add(new Label { Dock = DockStyle.Top, Height = 26, Text = "① 映したい窓", ForeColor = Soft, Padding = new Padding(2, 6, 0, 0) });
            Controls.Add(pic);
            Controls.Add(new Panel { Dock = DockStyle.Left, Width = 8 });
            Controls.Add(left);
            Controls.Add(hint);
            // DoubleBuffered is protected on Control, so it is set through reflection; the panel
            // is repainted on every mouse move during a drag.
            typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(pic, true, null);

            list.SelectedIndexChanged += (o, e) => LoadShot();
            list.DoubleClick += (o, e) => Whole();
            whole.Click += (o, e) => Whole();
            again.Click += (o, e) => Fill();
            pic.Paint += Draw;
            pic.Resize += (o, e) => pic.Invalidate();
            pic.MouseDown += (o, e) => {
                // A drag starts only with the left button and only when a still exists; MouseMove
                // and MouseUp ignore everything until dragging is set.
                if (shot == null || e.Button != MouseButtons.Left) return;
                dragging = true; start = e.Location; drag = Rectangle.Empty;
            };
            pic.MouseMove += (o, e) => {
                if (!dragging) return;
                // Normalises the corners so dragging up or left still gives a positive size: from
                // (300,200) to (100,50) gives the rectangle (100,50)-(300,200).
                drag = Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y), Math.Max(start.X, e.X), Math.Max(start.Y, e.Y));
                pic.Invalidate();
            };
            pic.MouseUp += (o, e) => {
                if (!dragging) return;
                dragging = false;
                var w = list.SelectedItem as WinInfo;
                if (w == null) return;
                // Both sides under 8 panel pixels count as a plain click and take the whole
                // window; only one thin side discards the rectangle and keeps the form open.
                if (drag.Width < 8 && drag.Height < 8) { Whole(); return; }
                if (drag.Width < 8 || drag.Height < 8) { drag = Rectangle.Empty; pic.Invalidate(); return; }
                // Subtracting ox makes the rectangle relative to the drawn image's corner before
                // ToSource converts it with scale and the still's size.
                var b = Logic.ToSource(new Box(drag.X - ox.X, drag.Y - ox.Y, drag.Width, drag.Height), scale, shot.Width, shot.Height);
                // The same 8-pixel floor is applied again to the converted box.
                if (b.W < 8 || b.H < 8) { drag = Rectangle.Empty; pic.Invalidate(); return; }
                done(w, b); Close();
            };
            KeyDown += (o, e) => { if (e.KeyCode == Keys.Escape) Close(); if (e.KeyCode == Keys.F5) Fill(); };
            // The form owns the still; LoadShot also disposes it before replacing it.
            FormClosed += (o, e) => { if (shot != null) shot.Dispose(); };
            Shown += (o, e) => Fill();
        }

        public void Fill() {
            var cur = list.SelectedItem as WinInfo;
            list.BeginUpdate(); list.Items.Clear();
            // The form's own handle is passed to Win.List.
            foreach (var w in Win.List(Handle)) if (fixedWin == IntPtr.Zero || w.H == fixedWin) list.Items.Add(w);
            list.EndUpdate();
            // FindIndex gives -1 when the earlier window is gone, and Math.Max below turns that
            // into the first item.
            int i = cur == null ? 0 : list.Items.Cast<WinInfo>().ToList().FindIndex((w) => w.H == cur.H);
            // An empty list raises no SelectedIndexChanged, so LoadShot is called directly to drop
            // the old still and show the "no windows" hint.
            if (list.Items.Count > 0) { list.SelectedIndex = Math.Max(0, i); } else LoadShot();
        }

        void LoadShot() {
            // Any old rectangle is dropped with the old still, since it belonged to that image.
            if (shot != null) { shot.Dispose(); shot = null; }
            drag = Rectangle.Empty;
            var w = list.SelectedItem as WinInfo;
            // A selected window whose snap comes back null gets the minimised hint below rather
            // than the empty-list one.
            if (w != null) shot = Win.Snap(w.H);
            hint.Text = w == null ? "映せる窓がありません"
                : (shot == null
                    ? "② この窓は最小化されているので絵が撮れません。元に戻してから「↻ 一覧を新しく」を押してください"
                    : "② 右の絵の上で、映したい所を四角に囲んでください（離すとすぐ小窓ができます。押すだけなら窓まるごと）");
            pic.Invalidate();
        }

        /// <summary>（撮影検証用）絵の上に四角を出す。小窓にはしない。</summary>
        public void Mark(Rectangle src) {
            // The first Refresh forces a paint so scale and ox are current before they are used.
            pic.Refresh();
            // Maps source pixels to the panel: with scale 0.5 and ox (10,20), source
            // (20,51,600,345) becomes (20,45,300,172), each product truncated by the int casts.
            drag = new Rectangle(ox.X + (int)(src.X * scale), ox.Y + (int)(src.Y * scale), (int)(src.Width * scale), (int)(src.Height * scale));
            pic.Refresh();
        }

        void Whole() {
            var w = list.SelectedItem as WinInfo;
            if (w == null || shot == null) return;
            // The box covers the still's full size from the origin.
            done(w, new Box(0, 0, shot.Width, shot.Height));
            Close();
        }

        void Draw(object s, PaintEventArgs e) {
            var g = e.Graphics;
            if (shot == null) return;
            // The target passed to FitScale is the panel shrunk by 16 in each direction.
            scale = Logic.FitScale(shot.Width, shot.Height, pic.Width - 16, pic.Height - 16);
            int w = (int)(shot.Width * scale), h = (int)(shot.Height * scale);
            // Integer division centres the image; an odd leftover pixel goes to the right or
            // bottom.
            ox = new Point((pic.Width - w) / 2, (pic.Height - h) / 2);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.DrawImage(shot, new Rectangle(ox.X, ox.Y, w, h));
            if (drag.Width > 0) {
                using (var dim = new SolidBrush(Color.FromArgb(110, 0, 0, 0))) {
                    using (var rgn = new Region(new Rectangle(ox.X, ox.Y, w, h))) {
                        rgn.Exclude(drag);
                        // Darkens the image everywhere except the rectangle.
                        g.FillRegion(dim, rgn);
                    }
                }
                using (var pen = new Pen(Amber, 2)) g.DrawRectangle(pen, drag);
                // The label uses the same ToSource call as MouseUp, so the numbers shown match the
                // box that would be handed on.
                var bx = Logic.ToSource(new Box(drag.X - ox.X, drag.Y - ox.Y, drag.Width, drag.Height), scale, shot.Width, shot.Height);
                TextRenderer.DrawText(g, bx.W + " × " + bx.H, Font, new Point(drag.X + 4, drag.Y + 4), Color.White, Ink);
            }
        }
    }
}
