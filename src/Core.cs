/*
 * Holds the geometry and save-file logic the forms call, with no window or screen access of its
 * own. Box is a plain x, y, width, height value. The rectangle helpers map a selection between a
 * scaled preview and source-window pixels, size and cascade new peeks, zoom around the centre and
 * keep the aspect ratio, with MIN as the smallest side. Saved is one line of peeks.txt: Save
 * writes tab-separated fields with boxes as X,Y,W,H, and Load parses them back, dropping bad
 * lines. Match and Head choose a running window for a saved entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZenreRel
{
    public struct Box
    {
        public int X, Y, W, H;
        public Box(int x, int y, int w, int h) { X = x; Y = y; W = w; H = h; }
        public int Right { get { return X + W; } }
        public int Bottom { get { return Y + H; } }
        /// <summary>
        /// Zero or negative width or height counts as empty; Load rejects a saved source area that
        /// is empty.
        /// </summary>
        public bool IsEmpty { get { return W <= 0 || H <= 0; } }
        /// <summary>
        /// This comma form is what ParseBox reads back for the src and win fields.
        /// </summary>
        public override string ToString() { return X + "," + Y + "," + W + "," + H; }
    }

    /// <summary>保存するもの1つ。</summary>
    public class Saved
    {
        public string Exe = "", Title = "";
        public Box Src, Win;        // Src=元の窓の中の取った場所、Win=小窓の場所
        public int Opacity = 100;
        public bool Through;
    }

    /// <summary>
    /// 形の計算と、保存ファイルの読み書きだけ集めた所。
    /// </summary>
    public static class Logic
    {
        // ---------- 四角 ----------
        public const int MIN = 40;

        /// <summary>
        /// Corners may come in any order: (50,80) and (10,20) give Box(10,20,40,60).
        /// </summary>
        public static Box FromPoints(int x1, int y1, int x2, int y2)
        {
            return new Box(Math.Min(x1, x2), Math.Min(y1, y2),
                Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        }

        /// <summary>
        /// Trims the box to 0..w by 0..h. For example, X=-10, W=50 with w=100 becomes X=0, W=40; a
        /// box wholly outside gets zero size.
        /// </summary>
        public static Box Clamp(Box b, int w, int h)
        {
            int x = Math.Max(0, Math.Min(b.X, w));
            int y = Math.Max(0, Math.Min(b.Y, h));
            return new Box(x, y,
                Math.Max(0, Math.Min(b.Right, w) - x),
                Math.Max(0, Math.Min(b.Bottom, h) - y));
        }

        /// <summary>
        /// 選んだ四角（絵の上の座標）を、元の窓の座標に戻す。
        /// scale は「絵の大きさ ÷ 元の大きさ」。
        /// </summary>
        public static Box ToSource(Box sel, double scale, int srcW, int srcH)
        {
            // A zero or negative scale is treated as 1 to avoid dividing by it. Example: a
            // selection of 100,50,200,100 at scale 0.5 becomes 200,100,400,200, then is clamped to
            // the source size.
            if (scale <= 0) scale = 1;
            var b = new Box((int)Math.Round(sel.X / scale), (int)Math.Round(sel.Y / scale),
                            (int)Math.Round(sel.W / scale), (int)Math.Round(sel.H / scale));
            return Clamp(b, srcW, srcH);
        }

        /// <summary>
        /// 絵をどれだけ縮めて表示するか。大きすぎるなら縮める。
        /// </summary>
        public static double FitScale(int w, int h, int maxW, int maxH)
        {
            if (w <= 0 || h <= 0) return 1;
            // Never enlarges. A 2000x1000 picture in a 1000x800 space gives min(1, 0.5, 0.8) =
            // 0.5.
            return Math.Min(1, Math.Min(maxW / (double)w, maxH / (double)h));
        }

        // ---------- 置き場 ----------
        /// <summary>
        /// 小窓の最初の大きさ。画面の 3 分の 1 より大きければ縮め、
        /// 小さすぎれば長い辺が 160 になるまで大きくする（縁が掴めなくなるため）。
        /// </summary>
        public static Box FirstSize(Box src, int screenW, int screenH)
        {
            // Example: a 1920x1080 source on a 1920x1040 screen gives shrink min(1, 640/1920,
            // 346.7/1080) = 0.321, so 616x347, and grow stays 1. A 50x30 source keeps shrink 1 and
            // grows by 160/50 = 3.2 to 160x96.
            double w = src.W, h = src.H;
            double shrink = Math.Min(1, Math.Min(screenW / 3.0 / w, screenH / 3.0 / h));
            w *= shrink; h *= shrink;
            double grow = Math.Max(1, 160 / Math.Max(w, h));
            w *= grow; h *= grow;
            return new Box(0, 0, Math.Max(MIN, (int)Math.Round(w)), Math.Max(MIN, (int)Math.Round(h)));
        }

        public static Box Place(Box size, Box work, int index)
        {
            const int M = 16;
            // Each earlier peek moves the next one 28 pixels up and left. For a 616x347 peek in a
            // 1920x1040 work area at index 1, that gives x = 1920-616-16-28 = 1260 and y =
            // 1040-347-16-28 = 649, but never past the work area's top-left.
            int y = work.Bottom - size.H - M - index * 28;
            int x = work.Right - size.W - M - index * 28;
            return new Box(Math.Max(work.X, x), Math.Max(work.Y, y), size.W, size.H);
        }

        // ---------- 拡大縮小 ----------
        /// <summary>真ん中を中心に倍率をかける。</summary>
        public static Box Zoom(Box win, double f, int maxW, int maxH)
        {
            double w = win.W * f, h = win.H * f;
            // The MIN floor is applied first and the maxW/maxH cap second, so the cap wins when
            // both apply. Example: 200x100 at f=0.3 is 60x30, raised by 40/30 to 80x40 and
            // re-centred, so X moves by 60 and Y by 30.
            if (Math.Min(w, h) < MIN) { double q = MIN / Math.Min(w, h); w *= q; h *= q; }
            if (w > maxW || h > maxH) { double q = Math.Min(maxW / w, maxH / h); w *= q; h *= q; }
            int W = (int)Math.Round(w), H = (int)Math.Round(h);
            return new Box(win.X + (win.W - W) / 2, win.Y + (win.H - H) / 2, W, H);
        }

        public static Box KeepAspect(Box nb, double aspect, bool widthLeads)
        {
            if (aspect <= 0) return nb;
            // Only the following side is derived and held to at least MIN: width 300 with aspect
            // 1.5 gives height 200.
            if (widthLeads) nb.H = Math.Max(MIN, (int)Math.Round(nb.W / aspect));
            else nb.W = Math.Max(MIN, (int)Math.Round(nb.H * aspect));
            return nb;
        }

        public static int StepOpacity(int now, int dir)
        {
            int[] s = { 25, 40, 55, 70, 85, 100 };
            // Snaps to the nearest step, then moves dir steps within the list: now=60 is nearest
            // 55, so dir=+1 gives 70; at 100, +1 stays 100.
            int i = Array.IndexOf(s, s.OrderBy(x => Math.Abs(x - now)).First());
            return s[Math.Max(0, Math.Min(s.Length - 1, i + dir))];
        }

        // ---------- 保存 ----------
        public static string Short(string t, int max)
        {
            t = (t ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks become spaces before measuring. A 40-character title with max 30 keeps
            // 29 characters plus the ellipsis, 30 in all.
            return t.Length <= max ? t : t.Substring(0, max - 1) + "…";
        }

        /// <summary>同じ exe のうちで、タイトルが一番似ている窓の添字（無ければ -1）。</summary>
        public static int Match(Saved s, IList<Tuple<string, string>> wins)
        {
            int best = -1, bestScore = 0;
            for (int i = 0; i < wins.Count; i++)
            {
                if (!String.Equals(wins[i].Item1, s.Exe, StringComparison.OrdinalIgnoreCase)) continue;
                string t = wins[i].Item2 ?? "";
                // Only windows of the same exe (case ignored) score: 3 for an identical title, 2
                // for an equal non-empty Head, 1 otherwise. A later window must score strictly
                // higher, so the first best one wins, and any same-exe window beats none.
                int score = t == s.Title ? 3 :
                            Head(t) != "" && Head(t) == Head(s.Title) ? 2 : 1;
                if (score > bestScore) { bestScore = score; best = i; }
            }
            return best;
        }

        /// <summary>タイトルの先頭（- の前まで）。ファイル名が違っても同じアプリだと分かる。</summary>
        public static string Head(string t)
        {
            t = t ?? "";
            // Cuts at the last " - ": "Inbox - Mail - Browser" gives "Inbox - Mail"; a title
            // without it, or starting with it, is kept whole.
            int i = t.LastIndexOf(" - ", StringComparison.Ordinal);
            return (i > 0 ? t.Substring(0, i) : t).Trim();
        }

        // 保存ファイル（1行に1つ、項目は Tab で区切る）。
        //   exe Tab 窓の title Tab 取った場所 Tab 窓の場所 Tab 透明度 Tab クリックを通す
        // タイトルの改行や Tab は空白に変えて保つ。
        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        public static string Save(IEnumerable<Saved> list)
        {
            // The header starts with #, which Load skips.
            var sb = new StringBuilder("# exe\ttitle\tsrc\twin\topacity\tthrough\n");
            foreach (var s in list)
                sb.Append(Clean(s.Exe)).Append('\t').Append(Clean(s.Title)).Append('\t')
                  .Append(s.Src).Append('\t').Append(s.Win).Append('\t')
                  .Append(s.Opacity).Append('\t').Append(s.Through ? "1" : "0").Append('\n');
            return sb.ToString();
        }

        /// <summary>壊れた行はそこだけ捨てて、残りは戻す。</summary>
        public static List<Saved> Load(string text)
        {
            var r = new List<Saved>();
            foreach (string raw in (text ?? "").Split('\n'))
            {
                // The # check runs on the raw line, and the \r left by CRLF endings is removed
                // after it.
                if (raw.StartsWith("#")) continue;
                string line = raw.TrimEnd('\r');
                string[] c = line.Split('\t');
                // Blank lines split into one field and are dropped here, as are lines with an
                // empty exe.
                if (c.Length < 5 || c[0] == "") continue;
                Box src, win;
                if (!ParseBox(c[2], out src) || !ParseBox(c[3], out win)) continue;
                // A saved peek smaller than MIN on either side is dropped rather than shown too
                // small to grab.
                if (src.IsEmpty || win.W < MIN || win.H < MIN) continue;
                int op;
                if (!int.TryParse(c[4], out op)) continue;
                // Opacity is forced into 25..100; a line with only five fields loads with
                // click-through off.
                r.Add(new Saved { Exe = c[0], Title = c[1], Src = src, Win = win,
                                  Opacity = Math.Max(25, Math.Min(100, op)),
                                  Through = c.Length > 5 && c[5] == "1" });
            }
            return r;
        }

        public static bool ParseBox(string s, out Box b)
        {
            b = default(Box);
            string[] t = (s ?? "").Split(',');
            // Exactly four parts are required, each parsed with the invariant culture so the file
            // reads the same under any locale.
            if (t.Length != 4) return false;
            int[] v = new int[4];
            for (int i = 0; i < 4; i++)
                if (!int.TryParse(t[i], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out v[i])) return false;
            b = new Box(v[0], v[1], v[2], v[3]);
            return true;
        }

        // ---------- 気づき ----------
        public static string Why(bool gone, bool minimized)
        {
            // Returns an empty string when the source window is neither closed nor minimized.
            if (gone) return "元の窓が閉じられました";
            if (minimized) return "元の窓が最小化されています\n" +
                                  "押すと元に戻します（後ろに隠れているのは大丈夫）";
            return "";
        }
    }
}
