/*
 * Runs the tray side of the program. The tray icon, its menu and a global Ctrl+Alt+P hotkey all
 * lead to Pick, which opens a Picker. The Picker's callback either creates a new Peek through Add
 * or changes the area of an existing one. Open peeks are kept in peeks, and most changes are
 * followed by SaveAll, which rewrites peeks.txt under Dir from that list. At start, Restore reads
 * the file back and reattaches each entry to a running window. Main lets only the first holder of
 * a named mutex start the tray, and handles the self-test and sample switches before that.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenreRel
{
    /// <summary>
    /// トレイに常駐して、小窓を作る・戻す・保存する。
    /// </summary>
    internal class App : ApplicationContext
    {
        /// <summary>
        /// Registry key under the current user whose values name programs the shell starts at
        /// sign-in; AutoOn and SetAuto read and write this program's value there.
        /// </summary>
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// The one open Picker, or null; Pick uses it to keep a second picker from opening.
        /// </summary>
        Picker picker;
        Hot hot;
        /// <summary>
        /// True while all peeks are hidden from the menu; Add reads it so a peek created meanwhile
        /// also starts hidden.
        /// </summary>
        bool hidden;

        [DllImport("user32.dll")]
        static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [DllImport("user32.dll")]
        static extern bool RegisterHotKey(IntPtr h, int id, int mod, int vk);
        [DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);

        public readonly NotifyIcon tray = new NotifyIcon { Text = "ネコ小窓（Ctrl+Alt+P で新しい小窓）", Visible = true };
        /// <summary>
        /// Open peeks in creation order; each removes itself on FormClosed, and the count sets the
        /// cascade offset Place uses for the next new peek.
        /// </summary>
        public readonly List<Peek> peeks = new List<Peek>();

        public App(bool restore)
        {
            try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { tray.Icon = SystemIcons.Application; }

            tray.ContextMenuStrip = new ContextMenuStrip();
            // The menu is rebuilt on every Opening so the per-peek list, the hide/show label and
            // the start-up check mark match the current state.
            tray.ContextMenuStrip.Opening += (o, e) => BuildMenu();
            // 左クリックでもメニューを出す（Mono の NotifyIcon には ShowContextMenu が無いので、その時は自分で出す）
            tray.MouseUp += (o, e) =>
            {
                var show = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                if (e.Button == MouseButtons.Left)
                    if (show != null) show.Invoke(tray, null); else tray.ContextMenuStrip.Show(Cursor.Position);
            };
            // Clicking the start-up hint opens the picker, the same as the menu item and the
            // hotkey.
            tray.BalloonTipClicked += (o, e) => Pick(IntPtr.Zero, null);
            hot = new Hot(() => Pick(IntPtr.Zero, null));
            SystemEvents.DisplaySettingsChanged += (o, e) => Rescue();

            // Restore runs before the count check, so the hint only appears when nothing was
            // brought back.
            if (restore) Restore();
            if (peeks.Count == 0)
                Tip("トレイのネコを押す（または Ctrl+Alt+P）→ 窓を選んで、映したい所を四角に囲むと小窓ができます");
            Trim();
        }

        public void Tip(string t)
        {
            tray.ShowBalloonTip(6000, "ネコ小窓", t, ToolTipIcon.Info);
        }

        /// <summary>使っていないメモリを OS に返す。</summary>
        internal static void Trim()
        {
            try
            {
                GC.Collect();
                // Passing -1 for both sizes asks Windows to trim the process working set after the
                // collection has freed what it can.
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1));
            }
            catch (Exception) { }
        }

        // ---------- メニュー ----------
        void BuildMenu()
        {
            var m = tray.ContextMenuStrip;
            m.Items.Clear();
            m.Items.Add("＋ 小窓を作る" + (hot.Ok ? "（Ctrl+Alt+P）" : ""), null,
                (o, e) => Pick(IntPtr.Zero, null)).Font = new Font(m.Font, FontStyle.Bold);

            if (peeks.Count > 0)
            {
                m.Items.Add(new ToolStripSeparator());
                foreach (var p in peeks.ToList())
                {
                    // Titles are cut to 30 characters by Logic.Short so the menu stays narrow.
                    var item = new ToolStripMenuItem(Logic.Short(p.Src.Title, 30) + (p.Through ? "（クリックを通す）" : ""));
                    item.DropDownItems.Add("元の窓へ", null, (o, e) => Win.Activate(p.Src.H));
                    item.DropDownItems.Add(p.Through ? "クリックを通すのをやめる" : "クリックを後ろの窓へ通す", null,
                        (o, e) => { p.SetThrough(!p.Through); SaveAll(); });
                    item.DropDownItems.Add("映す所を選び直す", null, (o, e) => Repick(p));
                    item.DropDownItems.Add("閉じる", null, (o, e) => { p.Close(); SaveAll(); });
                    m.Items.Add(item);
                }
                m.Items.Add(hidden ? "小窓を全部出す" : "小窓を全部かくす", null, (o, e) =>
                {
                    hidden = !hidden;
                    // Only Visible changes; hidden peeks stay in peeks and keep being saved.
                    foreach (var p in peeks) p.Visible = !hidden;
                });
                m.Items.Add("小窓を全部閉じる", null, (o, e) =>
                {
                    // A copy is iterated because each Close fires the FormClosed handler set in
                    // Add, which removes that peek from peeks, and changing a List during foreach
                    // throws.
                    foreach (var p in peeks.ToList()) p.Close();
                    SaveAll();
                });
            }

            m.Items.Add(new ToolStripSeparator());
            // The check mark is read from the registry each time the menu opens, so it follows
            // changes made outside the program too.
            var auto = new ToolStripMenuItem("Windows の起動時に開く（小窓も戻す）") { Checked = AutoOn() };
            auto.Click += (o, e) => SetAuto(!auto.Checked);
            m.Items.Add(auto);
            m.Items.Add("使い方（サンプル工房）", null, (o, e) =>
            {
                // Mono cannot open a URL by itself; xdg-open does it there.
                try { Process.Start("https://solsavik.example/tools/window-peek/"); }
                catch (Exception) { try { Process.Start("xdg-open", "https://solsavik.example/tools/window-peek/"); } catch (Exception) { } }
            });
            // The icon is hidden first: Mono fails when it is left for the finalizer after exit.
            m.Items.Add("終わる", null, (o, e) => { SaveAll(); tray.Visible = false; ExitThread(); });
        }

        // ---------- 自動起動 ----------
        bool AutoOn()
        {
            try
            {
                // OpenSubKey gives null when the key is absent, which counts as off.
                using (var k = Registry.CurrentUser.OpenSubKey(RUN))
                    return k != null && k.GetValue("SolsavikWindowPeek") != null;
            }
            catch (Exception) { return false; }
        }

        void SetAuto(bool on)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RUN))
                {
                    // The path is quoted so a path with spaces is read as one command; passing
                    // false to DeleteValue makes removing an absent value a no-op.
                    if (on) k.SetValue("SolsavikWindowPeek", "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue("SolsavikWindowPeek", false);
                }
            }
            catch (Exception ex) { Tip("設定できませんでした（" + ex.Message + "）"); }
        }

        // ---------- 小窓 ----------
        /// <summary>映す所を選ぶ。again があれば、その小窓の映す所を変える。</summary>
        public void Pick(IntPtr only, Peek again)
        {
            // Only one picker exists at a time: a second request just brings the open one forward,
            // and its only and again arguments are not used.
            if (picker != null && !picker.IsDisposed) { picker.Activate(); return; }
            picker = new Picker((w, sel) =>
            {
                // With again set, the existing peek changes its source area in place; otherwise a
                // new peek gets full opacity, no click-through and an automatic position.
                if (again != null) { again.Reselect(sel); SaveAll(); return; }
                Add(w, sel, null, 100, false);
            }, only);
            // Clearing the field on close lets the next Pick open a fresh picker.
            picker.FormClosed += (o, e) => { picker = null; Trim(); };
            picker.Show();
            picker.Activate();
        }

        public void Repick(Peek p)
        {
            Pick(p.Src.H, p);
        }

        public Peek Add(WinInfo w, Box sel, Box? at, int opacity, bool through)
        {
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            Box place;
            // A saved position is used as is; otherwise FirstSize gives the size and Place the
            // spot, cascaded by the number of peeks already open.
            if (at.HasValue) place = at.Value;
            else
            {
                Box size = Logic.FirstSize(sel, work.Width, work.Height);
                place = Logic.Place(size, new Box(work.X, work.Y, work.Width, work.Height), peeks.Count);
            }
            var p = new Peek(this, w, sel, place, opacity, through);
            // This handler keeps peeks in step with the open forms, so no caller removes from the
            // list itself.
            p.FormClosed += (o, e) => { peeks.Remove(p); Trim(); };
            peeks.Add(p);
            p.Show();
            if (hidden) p.Visible = false;
            // Because Add saves, during Restore the file is rewritten each time from the peeks
            // opened so far.
            SaveAll();
            return p;
        }

        /// <summary>画面の構成が変わって見えなくなった小窓を、右下へ戻す。</summary>
        void Rescue()
        {
            Rectangle vs = SystemInformation.VirtualScreen;
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // A peek counts as lost when its bounds, shrunk by 20 pixels on each side, no longer
            // touch the virtual screen. For example, a 200-wide peek at x=-190 shrinks to x=-170
            // with width 160, ending at -10, so it is moved to 16 pixels inside the bottom-right
            // of the primary work area.
            foreach (var p in peeks)
                if (!vs.IntersectsWith(Rectangle.Inflate(p.Bounds, -20, -20)))
                    p.Location = new Point(work.Right - p.Width - 16, work.Bottom - p.Height - 16);
            SaveAll();
        }

        // ---------- 保存 ----------
        public void SaveAll()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Only forms not yet disposed are written, as UTF-8 without a byte-order mark;
                // Restore reads the file back as UTF-8.
                File.WriteAllText(Path.Combine(Dir, "peeks.txt"),
                    Logic.Save(peeks.Where(p => !p.IsDisposed).Select(p => p.ToSaved())),
                    new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        void Restore()
        {
            List<Saved> list;
            // A missing or unreadable file leaves the tray empty rather than stopping start-up.
            try { list = Logic.Load(File.ReadAllText(Path.Combine(Dir, "peeks.txt"), Encoding.UTF8)); }
            catch (Exception) { return; }
            if (list.Count == 0) return;

            List<WinInfo> wins = Win.List(IntPtr.Zero);
            // Windows are matched only by exe and title, since window handles do not carry over
            // between runs.
            var keys = wins.Select(w => Tuple.Create(w.Exe, w.Title)).ToList();
            int back = 0;
            foreach (var s in list)
            {
                int i = Logic.Match(s, keys);
                if (i < 0) continue;
                Rectangle vs = SystemInformation.VirtualScreen;
                Box at = s.Win;
                // A saved spot that misses every current screen moves 40 pixels inside the
                // top-left corner of the virtual screen and keeps its size.
                if (!vs.IntersectsWith(new Rectangle(at.X, at.Y, at.W, at.H)))
                    at = new Box(vs.X + 40, vs.Y + 40, at.W, at.H);
                Add(wins[i], s.Src, at, s.Opacity, s.Through);
                // Load drops lines with an empty exe, so a blanked key can never match again.
                keys[i] = Tuple.Create("", "");     // 同じ窓に 2 つ目を付けない
                back++;
            }
            // The count hint appears only when at least one saved entry found no open window.
            if (back < list.Count)
                Tip(back + " 個の小窓を戻しました（" + (list.Count - back) + " 個は元のアプリが開いていません）");
        }

        [STAThread]
        static int Main(string[] args)
        {
            // 画面ごとの DPI に合わせる（Per Monitor v2）
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); }
            catch (Exception) { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // These switches are checked before the mutex, so they work even while the tray
            // instance is running.
            if (args.Length >= 1 && args[0] == "--selftest") return SelfTest.Run(args);
            if (args.Length >= 1 && args[0] == "--sample-source") return Sample.Source();
            if (args.Length >= 2 && args[0] == "--sample-shots") return Sample.Shots(args[1]);

            bool first;
            // first is false when another process already holds the named mutex; this process then
            // quits with 0 and leaves that one running.
            using (new Mutex(true, "SolsavikWindowPeek", out first))
            {
                if (!first) return 0;
                Application.Run(new App(true));
            }
            return 0;
        }

        /// <summary>
        /// The ZENREREL_DIR variable, when set, moves the save file, for example for self-tests.
        /// </summary>
        public static readonly string Dir = Environment.GetEnvironmentVariable("ZENREREL_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolsavikWindowPeek");

        /// <summary>Ctrl+Alt+P を受け取る見えない窓。</summary>
        class Hot : NativeWindow
        {
            const int MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_NOREPEAT = 0x4000;
            const int VK_P = 0x50;
            const int WM_HOTKEY = 0x0312;

            readonly Action fire;
            public bool Ok;

            public Hot(Action f)
            {
                fire = f;
                // A plain message-only handle; WM_HOTKEY for id 1 is sent here. Mono needs a caption.
                CreateHandle(new CreateParams { Caption = "" });
                // Ok is false when registration fails, for example when the combination is already
                // taken; BuildMenu then leaves the shortcut out of its label.
                Ok = RegisterHotKey(Handle, 1, MOD_ALT | MOD_CONTROL | MOD_NOREPEAT, VK_P);
            }

            protected override void WndProc(ref Message m)
            {
                // Only id 1 is registered on this handle, so any WM_HOTKEY arriving here is
                // Ctrl+Alt+P.
                if (m.Msg == WM_HOTKEY) fire();
                base.WndProc(ref m);
            }
        }
    }
}
