/*
 * Drives the built program end to end against the sample window, using the shared Desk fixture.
 * Most tests run their body on Desk's forms thread and build an App in the test process. Each of
 * these tests works its menus, picker and peeks with real X input, then checks the forms, the
 * screen pixels and the save file that Desk.Saved reads back. Desk.Done closes what each test
 * opened, so the next test starts with no forms and no peeks.txt. A few tests instead start the
 * program as a process of its own with a flag, and check its exit code, output or written files.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ZenreRel.Tests
{
    /// <summary>One test a job of the program, through App as the program joins it, against the sample window.</summary>
    public class JobTests : IClassFixture<Desk>
    {
        /// <summary>
        /// The whole X window tree as text, which is where a tray balloon's text can be seen from
        /// outside the process.
        /// </summary>
        static string Tree() { return Desk.Run("xwininfo", "-root -tree"); }
        static int Count(string s, string part) { return Regex.Matches(s, Regex.Escape(part)).Count; }

        /// <summary>Picker's still is drawn scaled and centred; this is where a source point lands on screen.</summary>
        static Point OnStill(Picker pk, int x, int y)
        {
            // Mirrors the picker's drawing: the still is fitted into the box less a 16 px margin
            // and then centred. With s = 0.5, a 900×560 still is drawn 450×280, so in a 600×400
            // box it starts at x 75 and source x 100 lands at client x 125.
            double s = Logic.FitScale(pk.shot.Width, pk.shot.Height, pk.pic.Width - 16, pk.pic.Height - 16);
            int w = (int)(pk.shot.Width * s), h = (int)(pk.shot.Height * s);
            return pk.pic.PointToScreen(new Point((pk.pic.Width - w) / 2 + (int)(x * s), (pk.pic.Height - h) / 2 + (int)(y * s)));
        }

        static Picker PickSample()
        {
            Picker pk = null;
            // Waits until a picker form is open and has taken its still; the lambda's assignment
            // keeps the form it found.
            Assert.True(Desk.Until(() => (pk = Desk.Find<Picker>()) != null && pk.shot != null));
            // Chooses the sample by its handle; First throws if the sample is not listed.
            pk.list.SelectedItem = pk.list.Items.Cast<WinInfo>().First(w => w.H == Desk.Sample.H);
            // Gives the picker time to take the still of the new choice before OnStill reads its
            // size.
            Desk.Pump(300);
            return pk;
        }

        [Fact]
        public void StartShowsTrayAndBalloon_LeftClickOpensMenu_QuitSavesAndExits()
        {
            // The program is started with dir as its save folder, so it writes its own peeks.txt
            // there. The count taken before it starts keeps a balloon from an earlier run from
            // passing the check.
            string dir = Path.Combine(Desk.Dir, "main"), tip = "トレイのネコを押す", tree = null;
            int before = Count(Tree(), tip);
            var p = Desk.Start("mono", "\"" + Desk.Exe + "\"", dir);
            try
            {
                // Polls the window tree for up to 15 s until one more copy of the balloon text
                // shows.
                Assert.True(Desk.Until(() => Count(tree = Tree(), tip) > before, 15000), "balloon");
                // The icon is the tray panel's only child.
                var icon = Regex.Match(tree.Substring(tree.IndexOf("\"panel\"")), @"children:\s+\S+ [^\n]*\+(\d+)\+(\d+)\s*\n");
                Assert.True(icon.Success, "tray icon");
                // The match gives the icon's top-left corner; the 12 px offset aims the click
                // inside it.
                var at = new Point(int.Parse(icon.Groups[1].Value) + 12, int.Parse(icon.Groups[2].Value) + 12);
                // A 30×30 patch left of and below the icon, compared before and after the click: a
                // mean difference over 30 means the menu is drawn there.
                var below = new Rectangle(at.X - 40, at.Y + 40, 30, 30);
                using (var empty = Desk.Screen(below))
                {
                    Desk.Xdo(Desk.At(at) + " click 1");
                    Desk.Pump(1500);
                    using (var menu = Desk.Screen(below)) Assert.True(Desk.Diff(empty, menu) > 30, "menu at " + at);
                }
                Assert.False(p.HasExited);
                // Keys choose an item in the open menu; the test expects the quit item, so the
                // program exits with 0 and writes its save file.
                Desk.Xdo("key Up");
                Desk.Pump(300);
                Desk.Xdo("key Return");
                Assert.True(p.WaitForExit(10000));
                Assert.Equal(0, p.ExitCode);
                Assert.True(File.Exists(Path.Combine(dir, "peeks.txt")));
            }
            finally { if (!p.HasExited) p.Kill(); }
        }

        [Fact]
        public void BoxDraggedOnStillMakesPeekOfThatPart()
        {
            Desk.Ui(() =>
            {
                var app = new App(false);
                // The item is found by the start of its text, as Desk.Item does.
                Desk.Item(Desk.Menu(app), "＋ 小窓を作る").PerformClick();
                var pk = PickSample();
                // Drags from source point (100,60) to (340,220), mapped onto the still.
                Desk.Drag(OnStill(pk, 100, 60), OnStill(pk, 340, 220));
                Assert.True(Desk.Until(() => app.peeks.Count == 1));
                var peek = app.peeks[0];
                Assert.True(pk.IsDisposed);
                // Each edge may be 2 px off, since screen pixels map back to the source through
                // the scale.
                Assert.InRange(peek.Sel.X, 98, 102); Assert.InRange(peek.Sel.Y, 58, 62);
                Assert.InRange(peek.Sel.Right, 338, 342); Assert.InRange(peek.Sel.Bottom, 218, 222);
                var work = Screen.PrimaryScreen.WorkingArea;
                var size = Logic.FirstSize(peek.Sel, work.Width, work.Height);
                // A new peek gets the FirstSize of its part and sits at the bottom right of the
                // working area with a 16 px margin.
                Assert.Equal(new Rectangle(work.Right - size.W - 16, work.Bottom - size.H - 16, size.W, size.H), peek.Bounds);
                Assert.Equal(peek.Sel.ToString(), Desk.Saved().Single().Src.ToString());
                Desk.Done(app);
            });
        }

        [Fact]
        public void WholeWindowByClickWithoutDragAndByButton()
        {
            Desk.Ui(() =>
            {
                var app = new App(false);
                app.Pick(IntPtr.Zero, null);
                var pk = PickSample();
                // A click with no drag takes the whole sample window.
                Desk.Xdo(Desk.At(OnStill(pk, 450, 280)) + " click 1");
                Assert.True(Desk.Until(() => app.peeks.Count == 1));
                app.Pick(IntPtr.Zero, null);
                pk = PickSample();
                Func<Control, Control> find = null;
                // Searches the picker's control tree depth first for the button with this text.
                find = c => c.Text == "窓まるごと映す" ? c : c.Controls.Cast<Control>().Select(find).FirstOrDefault(x => x != null);
                ((Button)find(pk)).PerformClick();
                Assert.True(Desk.Until(() => app.peeks.Count == 2));
                // Both ways give the whole 900×560 sample.
                foreach (var p in app.peeks) Assert.Equal("0,0,900,560", p.Sel.ToString());
                Desk.Done(app);
            });
        }

        [Fact]
        public void HotkeyOpensPicker_F5KeepsSelection_EscCloses()
        {
            Desk.Ui(() =>
            {
                // A second sample, so the list loses one entry when it is killed.
                var more = Desk.Source();
                var app = new App(false);
                Desk.Pump(300);
                Desk.Xdo("key ctrl+alt+p");
                var pk = PickSample();
                int n = pk.list.Items.Count;
                Process.GetProcessById(more.Pid).Kill();
                Desk.Xdo("windowfocus " + pk.Handle);   // as a window manager does on a click
                Desk.Pump(500);
                Desk.Xdo("key F5");
                Desk.Pump(500);
                // F5 rebuilds the list without the killed window but keeps the sample chosen and
                // its still.
                Assert.Equal(n - 1, pk.list.Items.Count);
                Assert.Equal(Desk.Sample.H, ((WinInfo)pk.list.SelectedItem).H);
                Assert.NotNull(pk.shot);
                Desk.Xdo("key Escape");
                Assert.True(Desk.Until(() => pk.IsDisposed));
                Desk.Done(app);
            });
        }

        [Fact]
        public void PeekShowsItsPartLive_MovesZoomsStepsOpacityAndCloses()
        {
            Desk.Ui(() =>
            {
                var app = new App(false);
                var sel = new Box(100, 60, 240, 160);
                // Opacity 100 and clicks not passed through; the peek is 360×240 for a 240×160
                // part.
                var peek = app.Add(Desk.Sample, sel, new Box(1000, 300, 360, 240), 100, false);
                Desk.Pump(1000);
                Assert.True(peek.TopMost && !peek.ShowInTaskbar);
                // Diff samples a grid scaled to each picture, so the larger peek can be compared
                // with the unscaled part directly.
                using (var screen = Desk.Screen(peek.Bounds))
                using (var still = Win.Snap(Desk.Sample.H))
                using (var part = still.Clone(new Rectangle(sel.X, sel.Y, sel.W, sel.H), still.PixelFormat))
                    Assert.True(Desk.Diff(screen, part) < 12, "the sample's pixels");

                // The press at (1180,420) is inside the peek; moving by (50,40) puts it at
                // (1050,340).
                Desk.Drag(new Point(1180, 420), new Point(1230, 460));
                Assert.True(Desk.Until(() => peek.Location == new Point(1050, 340)), "moved " + peek.Location);
                Assert.Equal("1050,340,360,240", Desk.Saved().Single().Win.ToString());

                // Button 4 is the wheel turned up in X. One step zooms 1.1 about the centre:
                // 360×240 becomes 396×264, moved left 18 and up 12.
                Desk.Xdo("click 4");
                Assert.True(Desk.Until(() => peek.Width == 396), "zoomed " + peek.Bounds);
                Assert.Equal(new Rectangle(1032, 328, 396, 264), peek.Bounds);

                // Holding Ctrl makes the wheel step opacity instead; one step down from 100 is
                // saved as 85.
                Desk.Xdo("keydown ctrl");
                Desk.Pump(150);
                Desk.Xdo("click 5");
                Desk.Pump(150);
                Desk.Xdo("keyup ctrl");
                Assert.True(Desk.Until(() => peek.Opacity < 0.9), "opacity " + peek.Opacity);
                Assert.Equal(85, Desk.Saved().Single().Opacity);

                var grip = new Point(peek.Right - 5, peek.Bottom - 5);
                // The pointer rests on the grip before the press so the peek can see where it is.
                Desk.Xdo(Desk.At(grip));
                Desk.Pump(150);
                Desk.Drag(grip, new Point(grip.X + 44, grip.Y));
                // Width 396 + 44 = 440, and the part's 3:2 aspect makes the height 440 / 1.5 =
                // 293.
                Assert.True(Desk.Until(() => peek.Width == 440), "resized " + peek.Bounds);
                Assert.Equal(293, peek.Height);

                // A click 15 px in from the top-right corner closes the peek, which also takes it
                // out of the save file.
                Desk.Xdo(Desk.At(new Point(peek.Right - 15, peek.Top + 15)) + " click 1");
                Assert.True(Desk.Until(() => peek.IsDisposed));
                Assert.Empty(Desk.Saved());
                Desk.Done(app);
            });
        }

        [Fact]
        public void PeekMenuSetsOpacity_SizeBack_ChoosesAgainAndCloses()
        {
            Desk.Ui(() =>
            {
                var app = new App(false);
                var peek = app.Add(Desk.Sample, new Box(100, 60, 240, 160), new Box(1000, 300, 500, 300), 100, false);
                Desk.Pump(300);
                var items = peek.ContextMenuStrip.Items;
                ((ToolStripMenuItem)Desk.Item(items, "透明さ")).DropDownItems[2].PerformClick();
                Assert.Equal(0.70, peek.Opacity, 2);
                Desk.Item(items, "大きさを元に").PerformClick();
                // Size back returns the peek to the part's own 240×160.
                Assert.Equal(new Size(240, 160), peek.Size);

                Desk.Item(items, "映す所を選び直す").PerformClick();
                var pk = PickSample();
                // Choosing again lists only the window the peek already shows.
                Assert.Single(pk.list.Items);
                // The new part runs from (600,20) to the still's corner (900,560), so 300 wide.
                Desk.Drag(OnStill(pk, 600, 20), OnStill(pk, 900, 560));
                Assert.True(Desk.Until(() => peek.Sel.X != 100));
                Assert.InRange(peek.Sel.X, 598, 602); Assert.InRange(peek.Sel.W, 298, 302);
                var wa = Screen.PrimaryScreen.WorkingArea;
                Assert.Equal(Logic.FirstSize(peek.Sel, wa.Width, wa.Height).W, peek.Width);
                Assert.Equal(peek.Sel.ToString(), Desk.Saved().Single().Src.ToString());

                Desk.Item(items, "この小窓を閉じる").PerformClick();
                Assert.True(peek.IsDisposed);
                Assert.Empty(Desk.Saved());
                Desk.Done(app);
            });
        }

        [Fact]
        public void ClickThroughLetsAClickReachTheWindowBelow()
        {
            Desk.Ui(() =>
            {
                var app = new App(false);
                // A borderless form that counts presses, placed under where the peek will be.
                var under = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(300, 600, 300, 200) };
                int clicks = 0;
                under.MouseDown += (o, e) => clicks++;
                under.Show();
                Desk.Pump(300);
                var peek = app.Add(Desk.Sample, new Box(100, 60, 240, 160), new Box(350, 650, 150, 100), 100, false);
                Desk.Pump(300);
                // (420,700) is inside the peek at (350,650), so this first click stops at the
                // peek.
                Desk.Xdo("mousemove 420 700 click 1");
                Desk.Pump(500);
                Assert.Equal(0, clicks);
                Desk.Item(peek.ContextMenuStrip.Items, "クリックを後ろの窓へ通す").PerformClick();
                // Passing clicks through also lowers opacity to 85 % or less.
                Assert.True(peek.Through && peek.Opacity <= 0.85);
                Desk.Xdo("mousemove 425 705 click 1");
                Assert.True(Desk.Until(() => clicks == 1));
                Assert.True(Desk.Saved().Single().Through);
                Desk.Done(app);
            });
        }

        [Fact]
        public void ClosedSourceMakesPeekSaySo()
        {
            Desk.Ui(() =>
            {
                var src = Desk.Source();
                var app = new App(false);
                var peek = app.Add(src, new Box(100, 60, 240, 160), new Box(1000, 300, 240, 160), 100, false);
                Desk.Pump(500);
                Process.GetProcessById(src.Pid).Kill();
                // The peek's reason text is private, so reflection reads it.
                var why = typeof(Peek).GetField("why", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.True(Desk.Until(() => (string)why.GetValue(peek) == Logic.Why(true, false)));
                Desk.Done(app);
            });
        }

        [Fact]
        public void TrayMenuOverPeeksHidesShowsTogglesAndClosesAll()
        {
            Desk.Ui(() =>
            {
                var app = new App(false);
                // A null window box leaves the peek's place to App.
                var a = app.Add(Desk.Sample, new Box(0, 0, 100, 100), null, 100, false);
                app.Add(Desk.Sample, new Box(100, 0, 100, 100), null, 100, false);
                var items = Desk.Menu(app);
                // Each peek has a submenu named by its shortened title; both peeks share that
                // title, so Item takes the first, which is a.
                var mine = (ToolStripMenuItem)Desk.Item(items, Logic.Short(Desk.Sample.Title, 30));
                Desk.Item(mine.DropDownItems, "クリックを後ろの窓へ通す").PerformClick();
                Assert.True(a.Through);
                // Desk.Menu is called again each time to get the menu as newly built.
                Desk.Item(Desk.Menu(app), "小窓を全部かくす").PerformClick();
                Assert.True(app.peeks.All(p => !p.Visible));
                Desk.Item(Desk.Menu(app), "小窓を全部出す").PerformClick();
                Assert.True(app.peeks.All(p => p.Visible));
                Desk.Item(Desk.Menu(app), "小窓を全部閉じる").PerformClick();
                Assert.Empty(app.peeks);
                Assert.Empty(Desk.Saved());
                Desk.Done(app);
            });
        }

        [Fact]
        public void StartWithSystemSetsAndClearsRunValue()
        {
            Desk.Ui(() =>
            {
                var app = new App(false);
                // Reads the per-user Run value, or null if the key is missing.
                Func<object> value = () => { using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return k == null ? null : k.GetValue("SolsavikWindowPeek"); };
                Desk.Item(Desk.Menu(app), "Windows の起動時に開く").PerformClick();
                Assert.Equal("\"" + Application.ExecutablePath + "\"", value());
                Assert.True(((ToolStripMenuItem)Desk.Item(Desk.Menu(app), "Windows の起動時に開く")).Checked);
                Desk.Item(Desk.Menu(app), "Windows の起動時に開く").PerformClick();
                Assert.Null(value());
                Desk.Done(app);
            });
        }

        [Fact]
        public void UsageOpensThePage()
        {
            Desk.Ui(() =>
            {
                string bin = Path.Combine(Desk.Dir, "bin"), got = Path.Combine(Desk.Dir, "opened");
                Directory.CreateDirectory(bin);
                File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + got + "\n");
                Desk.Run("chmod", "+x " + Path.Combine(bin, "xdg-open"));
                Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
                var app = new App(false);
                Desk.Item(Desk.Menu(app), "使い方").PerformClick();
                Assert.True(Desk.Until(() => File.Exists(got)));
                Assert.StartsWith("https://", File.ReadAllText(got));
                Desk.Done(app);
            });
        }

        [Fact]
        public void SavedPeeksComeBackOnTheSampleAndTipCountsTheRest()
        {
            Desk.Ui(() =>
            {
                // keep matches the sample's exe and title; gone names an exe that no window has.
                var keep = new Saved { Exe = Desk.Sample.Exe, Title = Desk.Sample.Title, Src = new Box(20, 30, 200, 100), Win = new Box(900, 500, 300, 150), Opacity = 70 };
                var gone = new Saved { Exe = "gone.exe", Title = "x", Src = new Box(0, 0, 50, 50), Win = new Box(0, 0, 50, 50) };
                File.WriteAllText(Path.Combine(Desk.Dir, "peeks.txt"), Logic.Save(new[] { keep, gone }));
                string tip = "1 個の小窓を戻しました（1 個は元のアプリが開いていません）";
                int before = Count(Tree(), tip);
                // Passing true restores the saved peeks, so only keep comes back and the tip
                // reports one missing.
                var app = new App(true);
                var p = Assert.Single(app.peeks);
                Assert.Equal(Desk.Sample.H, p.Src.H);
                Assert.Equal("20,30,200,100|900,500,300,150|70", p.Sel + "|" + p.ToSaved().Win + "|" + p.ToSaved().Opacity);
                Assert.True(Desk.Until(() => Count(Tree(), tip) > before));
                Desk.Done(app);
            });
        }

        [Fact]
        public void RescueBringsPeeksOffEveryScreenBack()
        {
            Desk.Ui(() =>
            {
                var app = new App(false);
                var p = app.Add(Desk.Sample, new Box(0, 0, 200, 100), new Box(100, 100, 200, 100), 100, false);
                // A point far outside any screen.
                p.Location = new Point(5000, 5000);
                // Rescue is private and is invoked through reflection.
                typeof(App).GetMethod("Rescue", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);
                var work = Screen.PrimaryScreen.WorkingArea;
                // The peek comes back at the bottom right with a 16 px margin: Right - 200 - 16
                // and Bottom - 100 - 16.
                Assert.Equal(new Point(work.Right - 216, work.Bottom - 116), p.Location);
                Assert.Equal(p.Bounds.X + "," + p.Bounds.Y + ",200,100", Desk.Saved().Single().Win.ToString());
                Desk.Done(app);
            });
        }

        [Fact]
        public void SelfTestPrintsAllOk()
        {
            // The self-test gets its own save folder so it does not touch the shared one.
            var p = Desk.Start("mono", "\"" + Desk.Exe + "\" --selftest", Path.Combine(Desk.Dir, "self"));
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void SelfTestCountsAStillItCannotTakeAndGoesOn()
        {
            // Without Composite, X gives no picture of a window that reaches past the screen, as the sample does on 800×600.
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 800x600x24 -extension Composite") { UseShellExecute = false, RedirectStandardOutput = true });
            // With -displayfd 1, Xvfb prints the display number it chose on its standard output.
            string display = "DISPLAY=:" + xvfb.StandardOutput.ReadLine() + " ";
            try
            {
                Desk.Start("env", display + "mono \"" + Desk.Exe + "\" --sample-source");
                // Waits for the sample's title to show in that display's window tree.
                Assert.True(Desk.Until(() => Desk.Run("env", display + "xwininfo -root -tree").Contains("見本"), 15000));
                string o = Desk.Run("env", display + "ZENREREL_DIR=" + Path.Combine(Desk.Dir, "unseen") + " mono \"" + Desk.Exe + "\" --selftest");
                // The self-test goes on after a failed check and prints both lines.
                Assert.Contains("NG 窓の絵が撮れる", o);
                Assert.Contains("OK 小窓を覚えた", o);
            }
            finally { xvfb.Kill(); }
        }

        [Fact]
        public void SampleSourceIsListedWithItsStill()
        {
            Assert.Equal("見本のアプリ - 配信を見る", Desk.Sample.Title);
            using (var still = Win.Snap(Desk.Sample.H))
            {
                Assert.Equal(new Size(900, 560), still.Size);
                var c = still.GetPixel(300, 60);
                // A channel check on one point of the still, with its colour printed on failure.
                Assert.True(c.R > 200 && c.G > 100 && c.B < 150, c.ToString());
            }
        }

        [Fact]
        public void SampleShotsWritesBothPictures()
        {
            string dir = Path.Combine(Desk.Dir, "shots");
            Directory.CreateDirectory(dir);
            // --sample-shots writes picker.png and peek.png into the given folder and then exits.
            var p = Desk.Start("mono", "\"" + Desk.Exe + "\" --sample-shots " + dir);
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            using (var picker = new Bitmap(Path.Combine(dir, "picker.png")))
            using (var peek = new Bitmap(Path.Combine(dir, "peek.png")))
            {
                foreach (var c in new[] { peek.GetPixel(20, 20), picker.GetPixel(picker.Width * 2 / 3, picker.Height / 3) })
                    Assert.True(c.R > 200 && c.B < 150, c.ToString());
            }
        }
    }
}
