using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace ZenreRel.Tests
{
    /// <summary>
    /// What the job tests run on: a system tray (trayer at the top right), the sample window of
    /// --sample-source in a process of its own, a save folder of the tests' own, and one thread
    /// for every form, as the program has. As the tests' fixture, it ends what it started.
    /// </summary>
    public class Desk : IDisposable
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "zenrerel-tests");
        public static readonly string Exe = typeof(Peek).Assembly.Location;
        internal static readonly WinInfo Sample;
        static readonly List<Process> started = new List<Process>();
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Desk()
        {
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("ZENREREL_DIR", Dir);
            Start("trayer", "--edge top --align right --widthtype pixel --width 200 --heighttype pixel --height 28");
            Sample = Source();
            new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();
        }

        public void Dispose() { foreach (var p in started) try { p.Kill(); } catch (Exception) { } }

        public static Process Start(string file, string args, string dir = null)
        {
            var si = new ProcessStartInfo(file, args) { UseShellExecute = false };
            if (dir != null) si.EnvironmentVariables["ZENREREL_DIR"] = dir;
            var p = Process.Start(si);
            started.Add(p);
            return p;
        }

        /// <summary>A new sample window, found by its process.</summary>
        internal static WinInfo Source()
        {
            var p = Start("mono", "\"" + Exe + "\" --sample-source");
            WinInfo w = null;
            for (int i = 0; i < 150 && w == null; i++) { Thread.Sleep(100); w = Win.List(IntPtr.Zero).FirstOrDefault(x => x.Pid == p.Id); }
            Thread.Sleep(500);
            return w;
        }

        /// <summary>Runs a test's body on the forms' thread.</summary>
        public static void Ui(Action a)
        {
            Exception err = null;
            var done = new ManualResetEventSlim();
            work.Add(() => { try { a(); } catch (Exception e) { err = e; } done.Set(); });
            done.Wait();
            if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        }

        public static bool Until(Func<bool> ok, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!ok() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
            return ok();
        }

        public static void Pump(int ms) { Until(() => false, ms); }

        public static string Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o;
        }

        /// <summary>Real input through the X server; a point is in screen pixels.</summary>
        public static void Xdo(string args) { Run("xdotool", args); }
        public static string At(Point p) { return "mousemove " + p.X + " " + p.Y; }

        /// <summary>A drag at a person's pace, since the peek reads the pointer as it handles each step.</summary>
        public static void Drag(Point from, Point to)
        {
            foreach (var step in new[] { At(from) + " mousedown 1", At(new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2)), At(to), "mouseup 1" })
            {
                Xdo(step);
                Pump(150);
            }
        }

        public static Bitmap Screen(Rectangle r)
        {
            var b = new Bitmap(r.Width, r.Height);
            using (var g = Graphics.FromImage(b)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            return b;
        }

        /// <summary>How far apart two pictures are, on average over a grid of points scaled to each.</summary>
        public static double Diff(Bitmap a, Bitmap b)
        {
            double d = 0;
            for (int i = 1; i < 10; i++)
                for (int j = 1; j < 10; j++)
                {
                    Color x = a.GetPixel(a.Width * i / 10, a.Height * j / 10), y = b.GetPixel(b.Width * i / 10, b.Height * j / 10);
                    d += Math.Abs(x.R - y.R) + Math.Abs(x.G - y.G) + Math.Abs(x.B - y.B);
                }
            return d / 81 / 3;
        }

        internal static List<Saved> Saved() { return Logic.Load(File.ReadAllText(Path.Combine(Dir, "peeks.txt"))); }

        public static T Find<T>() where T : Form { return Application.OpenForms.OfType<T>().LastOrDefault(); }

        public static ToolStripItem Item(ToolStripItemCollection items, string start)
        {
            return items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(start));
        }

        /// <summary>The tray menu as a click on the icon builds it.</summary>
        internal static ToolStripItemCollection Menu(App app)
        {
            app.tray.ContextMenuStrip.Show(Point.Empty);
            app.tray.ContextMenuStrip.Close();
            return app.tray.ContextMenuStrip.Items;
        }

        /// <summary>Closes what a test left: its peeks, an open picker, the tray icon and the save file.</summary>
        internal static void Done(App app)
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            app.tray.Visible = false;
            app.tray.Dispose();
            File.Delete(Path.Combine(Dir, "peeks.txt"));
            Pump(200);
        }
    }
}
