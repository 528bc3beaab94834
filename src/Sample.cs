/*
 * Two screenshot entry points. Source runs a window of fixed painted content in its own message
 * loop. Shots starts this executable again as a child with "--sample-source", waits for its window
 * handle, opens a Picker restricted to that window, marks a region and copies the screen area to
 * picker.png, then creates a peek through App.Add for the same region and saves peek.png into dir.
 * The child is killed at the end whether or not the captures succeed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ZenreRel {
    /// <summary>（撮影検証用）映す元になる見本の窓を出す。これ自体は小窓づくりの中身を持たない。</summary>
    internal static class Sample {
        public static int Source() {
            // Manual placement puts the window at a known spot on screen.
            var f = new Form { Text = "見本のアプリ - 配信を見る", ClientSize = new Size(900, 560), StartPosition = FormStartPosition.Manual, Location = new Point(80, 80), BackColor = Color.FromArgb(24, 24, 28) };
            f.Paint += (o, e) => {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // 見た目は猫の顔。
                using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(20, 20, 600, 340), Color.FromArgb(255, 196, 120), Color.FromArgb(232, 89, 12), 45f))
                    g.FillRectangle(br, 20, 20, 600, 340);
                using (var dark = new SolidBrush(Color.FromArgb(40, 34, 30))) {
                    g.FillEllipse(dark, 250, 140, 140, 120);
                    g.FillPolygon(dark, new[] { new Point(262, 170), new Point(270, 110), new Point(300, 150) });
                    g.FillPolygon(dark, new[] { new Point(378, 170), new Point(370, 110), new Point(340, 150) });
                }
                using (var eye = new SolidBrush(Color.White)) {
                    g.FillEllipse(eye, 285, 185, 18, 22);
                    g.FillEllipse(eye, 337, 185, 18, 22);
                }
                using (var bar = new SolidBrush(Color.FromArgb(80, 80, 90))) g.FillRectangle(bar, 20, 376, 600, 8);
                using (var bar = new SolidBrush(Color.FromArgb(245, 158, 11))) g.FillRectangle(bar, 20, 376, 380, 8);
                // The font is created on every paint and disposed at the end of the handler.
                var fnt = new Font("Yu Gothic UI", 11);
                TextRenderer.DrawText(g, "▶  12:48 / 20:05　　ネコの1日（ライブ）", fnt, new Point(20, 396), Color.White);
                using (var panel = new SolidBrush(Color.FromArgb(36, 36, 42))) g.FillRectangle(panel, 640, 20, 240, 520);
                using (var bold = new Font("Yu Gothic UI", 11, FontStyle.Bold)) TextRenderer.DrawText(g, "チャット", bold, new Point(656, 30), Color.White);
                string[] lines = { "かわいい！", "しっぽ見えた", "こんばんは〜", "眠そう", "12:40 のところもう一回", "おやつの時間？" };
                // Chat lines are stacked 30 pixels apart from y = 66.
                for (int i = 0; i < lines.Length; i++) TextRenderer.DrawText(g, lines[i], fnt, new Point(656, 66 + i * 30), Color.FromArgb(220, 220, 220));
                TextRenderer.DrawText(g, "次の配信: 21:00〜　　視聴者 128 人", fnt, new Point(20, 440), Color.FromArgb(180, 180, 180));
                fnt.Dispose();
            };
            Application.Run(f);
            return 0;
        }

        public static int Shots(string dir) {
            var src = Process.Start(Application.ExecutablePath, "--sample-source");
            IntPtr h = IntPtr.Zero;
            var sw = Stopwatch.StartNew();
            // MainWindowHandle stays zero until the child's window exists, so this polls it for up
            // to 8 seconds, calling Refresh so the value is read again. Mono always gives zero, so
            // the window is then looked up by the child's process.
            while (sw.ElapsedMilliseconds < 8000 && h == IntPtr.Zero) { Thread.Sleep(100); src.Refresh(); h = src.MainWindowHandle; if (h == IntPtr.Zero) h = Win.List(IntPtr.Zero).Where((x) => x.Pid == src.Id).Select((x) => x.H).FirstOrDefault(); }
            Thread.Sleep(600);

            try {
                // 映す所を選ぶ窓
                var picker = new Picker((w, b) => { }, h) { StartPosition = FormStartPosition.Manual, Location = new Point(1000, 60), ClientSize = new Size(860, 480) };
                picker.Show();
                var sw2 = Stopwatch.StartNew();
                // Without Application.Run, DoEvents pumps messages for about 800 ms so Shown, Fill
                // and the first paint take place.
                while (sw2.ElapsedMilliseconds < 800) { Application.DoEvents(); Thread.Sleep(20); }
                // The same rectangle is used as the source box for the peek, so both images show
                // the same area.
                picker.Mark(new Rectangle(20, 51, 600, 345));
                // Copied from the screen, since Mono's DrawToBitmap leaves out the child controls.
                using (var b = new Bitmap(picker.Width, picker.Height)) { using (var g = Graphics.FromImage(b)) g.CopyFromScreen(picker.Left, picker.Top, 0, 0, picker.Size); b.Save(Path.Combine(dir, "picker.png")); }
                picker.Close();

                // 出来た小窓
                var app = new App(false);
                var w2 = Win.List(IntPtr.Zero);
                // First throws if the child's window is no longer in the list.
                var one = w2.First((x) => x.H == h);
                var p = app.Add(one, new Box(20, 51, 600, 345), new Box(1000, 600, 420, 242), 100, false);
                var sw3 = Stopwatch.StartNew();
                while (sw3.ElapsedMilliseconds < 1200) { Application.DoEvents(); Thread.Sleep(20); }
                using (var b = new Bitmap(p.Width, p.Height)) {
                    using (var g = Graphics.FromImage(b)) g.CopyFromScreen(p.Left, p.Top, 0, 0, p.Size);
                    b.Save(Path.Combine(dir, "peek.png"));
                }
                p.Close();
                // The tray icon is hidden and disposed so it does not stay behind after the run.
                app.tray.Visible = false; app.tray.Dispose();
            } finally {
                // Kill sits in finally so the child ends even when a capture throws; a failed kill
                // is ignored.
                try { src.Kill(); } catch {}
            }
            // Printed only after both images have been saved.
            Console.WriteLine("saved");
            return 0;
        }
    }
}
