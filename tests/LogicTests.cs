/*
 * Checks the pure rules in Logic with fixed numbers: box maths for the picker, first size and
 * placement of a peek, zoom, aspect and opacity steps, finding a saved window again, and the save
 * file's text form. No window or X server is needed, so these tests run without the Desk fixture.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace ZenreRel.Tests
{
    /// <summary>The rules in Logic that the jobs rest on.</summary>
    public class LogicTests
    {
        /// <summary>
        /// Boxes are compared by their text form, x,y,w,h.
        /// </summary>
        static void Same(Box want, Box got) { Assert.Equal(want.ToString(), got.ToString()); }

        [Fact]
        public void PickerBoxMaths()
        {
            // The two points may come in either order; the box spans from 10,20 to 30,50.
            Same(new Box(10, 20, 20, 30), Logic.FromPoints(30, 50, 10, 20));
            // The box is cut to the 30×40 area: x from -10 to 40 becomes 0 to 30, and y from 5 to
            // 55 becomes 5 to 40.
            Same(new Box(0, 5, 30, 35), Logic.Clamp(new Box(-10, 5, 50, 50), 30, 40));
            Assert.True(Logic.Clamp(new Box(50, 50, 10, 10), 30, 40).IsEmpty);
            // Still pixels are divided by the scale, so 0.5 doubles every value; a scale of 0
            // leaves the box as it is.
            Same(new Box(20, 40, 60, 80), Logic.ToSource(new Box(10, 20, 30, 40), 0.5, 1000, 1000));
            Same(new Box(10, 20, 30, 40), Logic.ToSource(new Box(10, 20, 30, 40), 0, 1000, 1000));
            // The source is 100 wide, so a box starting at 90 keeps only 10.
            Same(new Box(90, 0, 10, 10), Logic.ToSource(new Box(90, 0, 40, 10), 1, 100, 100));
            // The smaller of 1000/2000 and 800/1000 is 0.5. A small picture is never enlarged, and
            // a zero size gives 1.
            Assert.Equal(0.5, Logic.FitScale(2000, 1000, 1000, 800));
            Assert.Equal(1.0, Logic.FitScale(100, 100, 1000, 800));
            Assert.Equal(1.0, Logic.FitScale(0, 10, 1000, 800));
        }

        [Fact]
        public void SizingAndPlacing()
        {
            // In these cases a large part is cut down to 640×320, a small one grows to 160×80, and
            // a thin one gets a height of 40.
            Same(new Box(0, 0, 640, 320), Logic.FirstSize(new Box(0, 0, 1800, 900), 1920, 1080));
            Same(new Box(0, 0, 160, 80), Logic.FirstSize(new Box(0, 0, 60, 30), 1920, 1080));
            Same(new Box(0, 0, 300, 40), Logic.FirstSize(new Box(0, 0, 300, 5), 1920, 1080));
            // Bottom right with 16 px margin: 1920 - 100 - 16 = 1804 and 1040 - 50 - 16 = 974.
            // Index 2 moves it 56 up and left; an area too small puts it at the area's corner.
            Same(new Box(1804, 974, 100, 50), Logic.Place(new Box(0, 0, 100, 50), new Box(0, 0, 1920, 1040), 0));
            Same(new Box(1748, 918, 100, 50), Logic.Place(new Box(0, 0, 100, 50), new Box(0, 0, 1920, 1040), 2));
            Same(new Box(10, 20, 100, 50), Logic.Place(new Box(0, 0, 100, 50), new Box(10, 20, 300, 200), 100));
            // Zoom keeps the centre: 200×100 becomes 220×110, so x goes back 10 and y back 5.
            // Halving 100×50 stops at 80×40, and doubling stops at the 1500 width.
            Same(new Box(90, 95, 220, 110), Logic.Zoom(new Box(100, 100, 200, 100), 1.1, 1920, 1080));
            Same(new Box(10, 5, 80, 40), Logic.Zoom(new Box(0, 0, 100, 50), 0.5, 1920, 1080));
            Same(new Box(-250, -125, 1500, 750), Logic.Zoom(new Box(0, 0, 1000, 500), 2, 1500, 1000));
            // Width-led aspect 2 gives 200/2 = 100, height-led gives 100×2 = 200, 50/4 is raised
            // to 40, and an aspect of 0 changes nothing.
            Same(new Box(0, 0, 200, 100), Logic.KeepAspect(new Box(0, 0, 200, 0), 2.0, true));
            Same(new Box(0, 0, 200, 100), Logic.KeepAspect(new Box(0, 0, 0, 100), 2.0, false));
            Same(new Box(0, 0, 50, 40), Logic.KeepAspect(new Box(0, 0, 50, 0), 4.0, true));
            Same(new Box(0, 0, 50, 0), Logic.KeepAspect(new Box(0, 0, 50, 0), 0, true));
            // Steps from 60 go to 70 up and 40 down, and stay at 100 and at 25.
            Assert.Equal(70, Logic.StepOpacity(60, 1));
            Assert.Equal(40, Logic.StepOpacity(60, -1));
            Assert.Equal(100, Logic.StepOpacity(100, 1));
            Assert.Equal(25, Logic.StepOpacity(25, -1));
        }

        [Fact]
        public void FindingASavedWindowAgain()
        {
            var s = new Saved { Exe = "ed.exe", Title = "Ed - a.txt" };
            var wins = new List<Tuple<string, string>> {
                Tuple.Create("viewer.exe", "Ed - a.txt"), Tuple.Create("ed.exe", "Other"), Tuple.Create("ED.EXE", "Ed - b.txt"),
                Tuple.Create("ed.exe", "Ed - a.txt"), Tuple.Create("ed.exe", "Ed - a.txt") };
            // The best match wins: exe and title (first duplicate at 3), then exe in any case with
            // the same title head (2), then exe alone (1), else -1.
            Assert.Equal(3, Logic.Match(s, wins));
            Assert.Equal(2, Logic.Match(s, wins.GetRange(0, 3)));
            Assert.Equal(1, Logic.Match(s, wins.GetRange(0, 2)));
            Assert.Equal(-1, Logic.Match(s, wins.GetRange(0, 1)));
            // Head drops the last " - " part, and null gives "".
            Assert.Equal("a - b", Logic.Head("a - b - App"));
            Assert.Equal("- App", Logic.Head(" - App"));
            Assert.Equal("", Logic.Head(null));
            // Short keeps the first line with an ellipsis and trims spaces.
            Assert.Equal("abc …", Logic.Short("abc\ndef", 5));
            Assert.Equal("ab", Logic.Short("  ab  ", 5));
        }

        [Fact]
        public void SaveFile()
        {
            // The tab and newline in the title come back as spaces, and Through defaults to false.
            var a = new Saved { Exe = "a.exe", Title = "t\tx\ny", Src = new Box(1, 2, 30, 40), Win = new Box(-5, 6, 70, 80), Opacity = 55, Through = true };
            var back = Logic.Load(Logic.Save(new[] { a, new Saved { Exe = "b.exe", Src = new Box(0, 0, 9, 9), Win = new Box(0, 0, 40, 40) } }));
            Assert.Equal(2, back.Count);
            Assert.Equal("a.exe|t x y|1,2,30,40|-5,6,70,80|55|True",
                String.Join("|", back[0].Exe, back[0].Title, back[0].Src, back[0].Win, back[0].Opacity, back[0].Through));
            Assert.False(back[1].Through);

            // Load skips each bad line. Opacity 10 is raised to 25 and 150 is cut to 100, and a
            // CRLF ending still loads.
            var text = "# comment\n" +
                "a.exe\tt\t1,2,3\t0,0,40,40\t100\t0\n" +       // broken box
                "a.exe\tt\t1,2,3,4\t0,0,40,40\tx\t0\n" +       // broken opacity
                "\tt\t1,2,3,4\t0,0,40,40\t100\n" +             // no exe
                "a.exe\tt\t1,2,3,4\n" +                        // too few fields
                "a.exe\tt\t1,2,3,4\t0,0,39,40\t100\n" +        // smaller than MIN
                "a.exe\tt\t1,2,0,4\t0,0,40,40\t100\n" +        // empty source
                "five.exe\tt\t1,2,3,4\t0,0,40,40\t10\r\n" +
                "six.exe\tt\t1,2,3,4\t0,0,40,40\t150\t1\n";
            var l = Logic.Load(text);
            Assert.Equal(2, l.Count);
            Assert.Equal("five.exe", l[0].Exe);
            Assert.Equal(25, l[0].Opacity);
            Assert.False(l[0].Through);
            Assert.Equal(100, l[1].Opacity);
            Assert.True(l[1].Through);

            Box b;
            // Exactly four integers are needed; a negative value is allowed.
            Assert.True(Logic.ParseBox("-1,2,3,4", out b));
            Same(new Box(-1, 2, 3, 4), b);
            Assert.False(Logic.ParseBox("1,2,3", out b));
            Assert.False(Logic.ParseBox("1,2,3,4,5", out b));
            Assert.False(Logic.ParseBox("1,x,3,4", out b));
            Assert.False(Logic.ParseBox(null, out b));
        }

        [Fact]
        public void Why()
        {
            // Closed, minimized, or neither; the last gives no text.
            Assert.Equal("元の窓が閉じられました", Logic.Why(true, true));
            Assert.StartsWith("元の窓が最小化されています", Logic.Why(false, true));
            Assert.Equal("", Logic.Why(false, false));
        }
    }
}
