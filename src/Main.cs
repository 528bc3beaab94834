/*
 * Runs a console self-test of window listing, window capture, a floating peek window, the picker
 * screen, and idle memory and CPU use. The test also writes two PNGs that can be compared by eye.
 * Win wraps user32 and dwmapi calls: List filters the top-level windows, Frame and Snap measure
 * and capture one window, and ToThumb, Register and Update crop a live DWM thumbnail of it. Snap
 * crops its image to Frame's bounds, so a selection made on that image shares Frame's origin.
 * ToThumb converts such a selection to window-rect, thumbnail-scaled coordinates before Update
 * uses it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenreRel
{
    internal static class SelfTest
    {
        /// <summary>
        /// Returns the count of failed checks, so 0 means every check printed OK. It returns 1
        /// early when every listed window is minimized.
        /// </summary>
        public static int Run(string[] args)
        {
            var sw = Stopwatch.StartNew();
            int ng = 0;
            // Each failed check adds one to ng, and ng becomes the return value.
            Action<bool, string> check = (c, what) => { Console.WriteLine((c ? "OK " : "NG ") + what); if (!c) ng++; };

            // With IntPtr.Zero as self, no handle is skipped by value, and this process's windows
            // are still dropped by the pid test in List.
            var wins = Win.List(IntPtr.Zero);
            Console.WriteLine("窓の一覧 " + sw.ElapsedMilliseconds + " ms・" + wins.Count + " 個");
            foreach (var w in wins.Take(8)) Console.WriteLine("  " + w);
            check(wins.Count > 0, "窓が見つかる");

            // A minimized window is skipped because Snap returns null for it.
            var pick = wins.FirstOrDefault(w => !Win.IsIconic(w.H));
            if (pick == null) { Console.WriteLine("最小化していない窓がありません"); return 1; }

            var sw2 = Stopwatch.StartNew();
            var shot = Win.Snap(pick.H);
            Console.WriteLine("絵を撮る " + sw2.ElapsedMilliseconds + " ms・" + (shot == null ? "なし" : shot.Width + "×" + shot.Height));
            check(shot != null, "窓の絵が撮れる（" + Logic.Short(pick.Title, 30) + "）");

            var app = new App(false);
            // The test selection is the middle quarter of the captured image (of the visible frame
            // when none was captured), which is half its width and half its height.
            var size = shot != null ? shot.Size : Win.Frame(pick.H).Size;
            // For a 1920×1080 capture this gives Box(480, 270, 960, 540).
            var sel = new Box(size.Width / 4, size.Height / 4, size.Width / 2, size.Height / 2);
            var peek = app.Add(pick, sel, null, 100, false);
            // Only the size was needed; sel keeps its own copied integers.
            if (shot != null) shot.Dispose();

            var sw3 = Stopwatch.StartNew();
            // Pumps queued messages for 1.5 s so the new form can show and lay itself out on this
            // thread before it is inspected.
            while (sw3.ElapsedMilliseconds < 1500) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            check(peek.Visible && peek.TopMost, "小窓がいつも手前に出る（" + peek.Width + "×" + peek.Height + "）");

            // サムネイルが実際に置かれた場所（全画面のコピーで見る）
            using (var cap = new Bitmap(peek.Width, peek.Height))
            {
                // Copies whatever is on screen at the peek's bounds, so any window covering it is
                // captured too.
                using (var g = Graphics.FromImage(cap)) g.CopyFromScreen(peek.Left, peek.Top, 0, 0, peek.Size);
                cap.Save(System.IO.Path.Combine(App.Dir, "peek_screen.png"));
            }
            // 正解（窓の絵から同じ範囲を切り出したもの）
            var full = Win.Snap(pick.H);
            if (full != null)
            {
                // Cuts the same sel rectangle, measured from the top-left of the Snap image, so
                // this file and peek_screen.png should show the same content.
                using (var ex = full.Clone(new Rectangle(sel.X, sel.Y, sel.W, sel.H), full.PixelFormat))
                    ex.Save(System.IO.Path.Combine(App.Dir, "peek_expected.png"));
                full.Dispose();
            }

            // File.ReadAllText throws when peeks.txt is missing, which ends Run with an exception
            // rather than an NG line.
            var saved = Logic.Load(System.IO.File.ReadAllText(System.IO.Path.Combine(App.Dir, "peeks.txt")));
            // The boxes are compared through their string forms.
            check(saved.Count == 1 && saved[0].Src.ToString() == sel.ToString(), "小窓を覚えた");
            peek.SetThrough(true);
            check(peek.Through && peek.Opacity <= 0.85, "クリックを通す");
            // Click-through is switched off again before the later steps.
            peek.SetThrough(false);

            // 選ぶ画面
            var pk = new Picker((a, b) => { }, IntPtr.Zero) { StartPosition = System.Windows.Forms.FormStartPosition.Manual, Location = new Point(-5000, -5000), ShowInTaskbar = false };
            var sw4 = Stopwatch.StartNew();
            pk.Show();
            while (sw4.ElapsedMilliseconds < 800) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            check(pk.list.Items.Count > 0 && pk.shot != null, "選ぶ画面に窓の一覧と絵（" + pk.list.Items.Count + " 個）");
            pk.Close();

            // 選ぶ画面の後、メモリが戻るか（小窓はまだ1つ出ている）
            GC.Collect();
            var pr = System.Diagnostics.Process.GetCurrentProcess();
            pr.Refresh();
            Console.WriteLine("選ぶ画面を閉じる前のメモリ " + (pr.WorkingSet64 / 1048576.0).ToString("0.0") + " MB");
            // Process values are cached until Refresh, so Refresh is called again after Trim and
            // the 300 ms pause to read the new working set.
            App.Trim(); System.Threading.Thread.Sleep(300); pr.Refresh();
            Console.WriteLine("小窓1つで待つ時のメモリ " + (pr.WorkingSet64 / 1048576.0).ToString("0.0") + " MB");

            // CPUを食わずに待つか（10秒のあいだ何も動かさない）
            double t0 = pr.TotalProcessorTime.TotalMilliseconds;
            var sw5 = Stopwatch.StartNew();
            while (sw5.ElapsedMilliseconds < 10000) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(100); }
            pr.Refresh();
            Console.WriteLine("小窓を出したまま10秒の CPU " + (pr.TotalProcessorTime.TotalMilliseconds - t0).ToString("0") + " ms・全体 " + sw.ElapsedMilliseconds + " ms");

            if (args.Length > 1 && args[1] == "hold")
            {
                // 画面の切り替わりを見るため、小窓を出したまま30秒待つ
                var sw6 = Stopwatch.StartNew();
                while (sw6.ElapsedMilliseconds < 30000) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            }
            peek.Close();
            // The tray icon is hidden and disposed so it does not stay behind after Run returns.
            app.tray.Visible = false; app.tray.Dispose();
            Console.WriteLine(ng == 0 ? "ALL OK" : "NG " + ng);
            return ng;
        }
    }
    /// <summary>
    /// One entry from Win.List; ToString shows the title cut to 60 characters plus the process
    /// name.
    /// </summary>
    public class WinInfo { public IntPtr H; public string Title = ""; public string Exe = ""; public int Pid; public override string ToString() { return Logic.Short(Title, 60) + "（" + Exe + "）"; } }

    public static class Win
    {
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc f, IntPtr l);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr h);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr h, int c);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out int pid);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr h, IntPtr hdc, int flags);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int c);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int a, out RECT r, int size);
        /// <summary>
        /// Overload for integer attributes such as DWMWA_CLOAKED.
        /// </summary>
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int a, out int v, int size);
        [DllImport("dwmapi.dll")] private static extern int DwmRegisterThumbnail(IntPtr dest, IntPtr src, out IntPtr thumb);
        [DllImport("dwmapi.dll")] private static extern int DwmUnregisterThumbnail(IntPtr thumb);
        [DllImport("dwmapi.dll")] private static extern int DwmUpdateThumbnailProperties(IntPtr thumb, ref THUMBPROPS p);
        [DllImport("dwmapi.dll")] private static extern int DwmQueryThumbnailSourceSize(IntPtr thumb, out PSIZE s);
        private delegate bool EnumProc(IntPtr h, IntPtr l);

        internal const int GWL_EXSTYLE = -20;
        internal const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_APPWINDOW = 0x40000;
        private const int GW_OWNER = 4;
        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        private const int DWMWA_CLOAKED = 14;
        private const int PW_RENDERFULLCONTENT = 2;
        private const int SW_SHOWNOACTIVATE = 4;
        private const int SW_RESTORE = 9;
        private const int TP_RECTDESTINATION = 0x1;
        private const int TP_RECTSOURCE = 0x2;
        private const int TP_VISIBLE = 0x8;
        private const int TP_CLIENTAREAONLY = 0x10;

        public struct RECT { public int L, T, R, B; }
        /// <summary>
        /// The BOOL fields are ints because Win32 BOOL is 4 bytes; opacity is never flagged in
        /// Update, so it is ignored.
        /// </summary>
        private struct THUMBPROPS { public int dwFlags; public RECT rcDestination; public RECT rcSource; public byte opacity; public int fVisible; public int fSourceClientAreaOnly; }
        private struct PSIZE { public int x, y; }

        /// <summary>
        /// Returns visible, titled top-level windows in EnumWindows order, skipping self, this
        /// process, tool and owned windows without WS_EX_APPWINDOW, cloaked windows and Program
        /// Manager.
        /// </summary>
        public static List<WinInfo> List(IntPtr self)
        {
            var r = new List<WinInfo>();
            int me = System.Diagnostics.Process.GetCurrentProcess().Id;
            var exe = new Dictionary<int, string>();
            EnumWindows((h, l) =>
            {
                if (h == self) return true;
                if (!IsWindowVisible(h) || GetWindowTextLength(h) == 0) return true;
                int ex = GetWindowLong(h, GWL_EXSTYLE);
                if ((ex & WS_EX_TOOLWINDOW) != 0 && (ex & WS_EX_APPWINDOW) == 0) return true;   // ツール窓は除く
                if (GetWindow(h, GW_OWNER) != IntPtr.Zero && (ex & WS_EX_APPWINDOW) == 0) return true;
                // Cloaked windows are still marked visible but are not drawn; the value is used
                // only when the DWM call succeeds.
                int cloaked; if (DwmGetWindowAttribute(h, DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0) return true;
                int pid; GetWindowThreadProcessId(h, out pid);
                if (pid == me) return true;
                // The 512-character buffer cuts longer titles.
                var sb = new StringBuilder(512); GetWindowText(h, sb, 512);
                string t = sb.ToString(); if (t == "Program Manager") return true;
                string e;
                // Process names are cached per pid for this call only; a lookup that throws caches
                // "?" as well.
                if (!exe.TryGetValue(pid, out e))
                {
                    try { e = System.Diagnostics.Process.GetProcessById(pid).ProcessName + ".exe"; }
                    catch (Exception) { e = "?"; }
                    exe[pid] = e;
                }
                r.Add(new WinInfo { H = h, Title = t, Exe = e, Pid = pid });
                return true;
            }, IntPtr.Zero);
            return r;
        }

        /// <summary>見える外枠（影を除いたもの）</summary>
        public static Rectangle Frame(IntPtr h)
        {
            RECT fr;
            // Extended frame bounds leave out the invisible resize border and shadow; when the DWM
            // call fails, the full window rect is used instead.
            if (DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out fr, Marshal.SizeOf(typeof(RECT))) != 0) GetWindowRect(h, out fr);
            return Rectangle.FromLTRB(fr.L, fr.T, fr.R, fr.B);
        }

        /// <summary>窓を左上0,0のままの絵にして撮る。最小化していたら null（窓を出さない）。</summary>
        public static Bitmap Snap(IntPtr h)
        {
            if (IsIconic(h)) return null;
            // The bitmap is sized to the full window rect, including the invisible border, because
            // PrintWindow draws the whole window at 0,0.
            RECT full; GetWindowRect(h, out full);
            int W = full.R - full.L, H = full.B - full.T;
            if (W <= 0 || H <= 0) return null;
            var bmp = new Bitmap(W, H);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                IntPtr hdc = g.GetHdc();
                bool ok = PrintWindow(h, hdc, PW_RENDERFULLCONTENT);
                // The HDC is released before the Graphics is disposed and before the bitmap is
                // used or freed.
                g.ReleaseHdc(hdc);
                if (!ok) { bmp.Dispose(); return null; }
            }
            // 背景の透けや白フチを切って、見える外枠に合わせる
            Rectangle fr = Frame(h);
            // Example: a window rect of 100,50 to 1116,818 and a frame of 107,50 to 1109,811 give
            // the crop (7, 0, 1002, 761).
            var crop = new Rectangle(fr.X - full.L, fr.Y - full.T, fr.Width, fr.Height);
            crop.Intersect(new Rectangle(0, 0, W, H));
            // The uncropped image is returned when the crop is empty or already covers the whole
            // bitmap.
            if (crop.Width <= 0 || crop.Height <= 0 || crop.Size == bmp.Size) return bmp;
            Bitmap cut = bmp.Clone(crop, bmp.PixelFormat);
            bmp.Dispose(); return cut;
        }

        /// <summary>見える外枠を基準にした選んだ範囲を、サムネイルの元の大きさに合わせた範囲にする。</summary>
        public static Box ToThumb(IntPtr h, IntPtr thumb, Box sel)
        {
            // sel is relative to the visible frame, as Snap's image is. Adding the frame offset
            // moves it to window-rect coordinates, and ratio scales it to the thumbnail source.
            // Example: sel.X 10 with a frame offset of 7 and a source width of 2032 on a 1016-wide
            // rect gives (10 + 7) × 2 = 34. The width ratio is used for both axes, and it falls
            // back to 1 when either width is 0.
            RECT full; GetWindowRect(h, out full);
            Rectangle fr = Frame(h);
            Size s = SourceSize(thumb);
            int W = full.R - full.L;
            double ratio = (s.Width > 0 && W > 0) ? (double)s.Width / W : 1.0;
            return new Box(
                (int)Math.Round((sel.X + fr.X - full.L) * ratio),
                (int)Math.Round((sel.Y + fr.Y - full.T) * ratio),
                (int)Math.Round(sel.W * ratio),
                (int)Math.Round(sel.H * ratio));
        }

        /// <summary>
        /// Shows the window without taking focus.
        /// </summary>
        public static void Restore(IntPtr h) { ShowWindow(h, SW_SHOWNOACTIVATE); }
        /// <summary>
        /// A minimized window is restored first, then brought to the foreground.
        /// </summary>
        public static void Activate(IntPtr h) { if (IsIconic(h)) ShowWindow(h, SW_RESTORE); SetForegroundWindow(h); }

        public static IntPtr Register(IntPtr dest, IntPtr src)
        {
            IntPtr t;
            // Failure returns IntPtr.Zero, which Unregister ignores.
            return DwmRegisterThumbnail(dest, src, out t) == 0 ? t : IntPtr.Zero;
        }
        public static void Unregister(IntPtr t) { if (t != IntPtr.Zero) DwmUnregisterThumbnail(t); }
        public static Size SourceSize(IntPtr t)
        {
            // Failure gives Size.Empty, which makes ToThumb use a ratio of 1.
            PSIZE s; return DwmQueryThumbnailSourceSize(t, out s) == 0 ? new Size(s.x, s.y) : Size.Empty;
        }
        /// <summary>サムネイルを切って写す。</summary>
        public static bool Update(IntPtr t, Box src, Size dest, bool visible)
        {
            // fSourceClientAreaOnly is 0, so rcSource is measured from the whole window as ToThumb
            // produces it. The destination fills dest from 0,0, and the result is true only when
            // the call returns 0.
            var p = new THUMBPROPS {
                dwFlags = TP_RECTDESTINATION | TP_RECTSOURCE | TP_VISIBLE | TP_CLIENTAREAONLY,
                rcDestination = new RECT { L = 0, T = 0, R = dest.Width, B = dest.Height },
                rcSource = new RECT { L = src.X, T = src.Y, R = src.Right, B = src.Bottom },
                fVisible = visible ? 1 : 0, fSourceClientAreaOnly = 0 };
            return DwmUpdateThumbnailProperties(t, ref p) == 0;
        }
    }
}
