/*
 * Tests BasicConsole directly, with no form or interpreter. Each test starts from a console that
 * has only been initialized. Text is checked by splitting TestForm.ConsoleText into rows, and
 * pixels are checked by their alpha channel. The cases cover tab stops, circle arcs, flood fill,
 * rectangle edges, the private refresh flag, cursor clamping, and how insert mode pushes text into
 * continuation rows and scrolls.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace quataLor.Tests
{
    public class ConsoleTests
    {
        static BasicConsole NewConsole()
        {
            var console = new BasicConsole();
            console.initialize();
            return console;
        }

        static string Row(BasicConsole console, int y)
        {
            return TestForm.ConsoleText(console).Split('\n')[y];
        }

        static bool Drawn(BasicConsole console, int x, int y)
        {
            // An untouched pixel reads with alpha 0, so any non-zero alpha means something was
            // drawn there.
            return console.point(0, new Point(x, y)).A != 0;
        }

        [Fact]
        public void TabMovesToTheNextTabStop()
        {
            var console = NewConsole();
            console.print("1\t2\t\t3");
            // Tab stops fall every 8 columns: "1" is at column 0 and "2" at 8, then two tabs move
            // through 16 to 24, where "3" is printed.
            Assert.Equal("1       2               3", Row(console, 0));
        }

        [Fact]
        public void CircleDrawsTheWholeEllipseOnlyForAZeroSweep()
        {
            var console = NewConsole();
            // The rectangle gives centre (140,140) and radius 40; start 90 with sweep 90 must mark
            // the bottom point (140,180) but neither the top (140,100) nor the right point
            // (180,140).
            console.circle(0, new Rectangle(100, 100, 80, 80), Color.White, false, 90, 90);
            Assert.True(Drawn(console, 140, 180));
            Assert.False(Drawn(console, 140, 100));
            Assert.False(Drawn(console, 180, 140));

            // Clears the screen so the second circle is judged alone.
            console.gcls(0);
            // A zero sweep with any start draws the full ellipse, so the top and bottom points are
            // both set.
            console.circle(0, new Rectangle(100, 100, 80, 80), Color.White, false, 45, 0);
            Assert.True(Drawn(console, 140, 100));
            Assert.True(Drawn(console, 140, 180));
        }

        [Fact]
        public void PaintReachesEveryPartOfARegionWithManyObstacles()
        {
            var console = NewConsole();
            var size = console.ScreenSize;
            // White dots at every odd (x,y) leave every even row and column unpainted and
            // connected, so a correct fill from the centre must reach corner (0,0).
            for (int y = 1; y < size.Height; y += 2)
            {
                for (int x = 1; x < size.Width; x += 2)
                {
                    console.pset(0, new Point(x, y), Color.White);
                }
            }
            console.paint(0, new Point(size.Width / 2, size.Height / 2), Color.Red);
            Assert.Equal(Color.Red.ToArgb(), console.point(0, new Point(0, 0)).ToArgb());
        }

        [Fact]
        public void GrectFillsUpToTheRightAndBottomEdges()
        {
            var console = NewConsole();
            // The first rectangle spans x 600..639 and rows 100..109, and the second spans rows
            // 470..479, so the asserts expect the last column and row to be filled but row 110 to
            // stay blank.
            console.drawRectangle(0, new Rectangle(600, 100, 40, 10), Color.White);
            console.drawRectangle(0, new Rectangle(100, 470, 10, 10), Color.White);
            Assert.True(Drawn(console, 639, 109));
            Assert.True(Drawn(console, 109, 479));
            Assert.False(Drawn(console, 639, 110));
        }

        [Fact]
        public void GrectAndRollAskForARefresh()
        {
            var console = NewConsole();
            // refreshFlag is private, so it is read through reflection.
            var refreshFlag = typeof(BasicConsole).GetField("refreshFlag", BindingFlags.NonPublic | BindingFlags.Instance);
            console.drawRectangle(0, new Rectangle(10, 10, 10, 10), Color.White);
            Assert.True((bool)refreshFlag.GetValue(console));
            // refresh runs between the two checks, so the second check is about what roll sets.
            console.refresh();
            console.roll(0, 5, 0);
            Assert.True((bool)refreshFlag.GetValue(console));
            // Pixel (5,10) was blank before, so it is drawn only if roll moved the rectangle's
            // left edge from x=10 five pixels toward x=0.
            Assert.True(Drawn(console, 5, 10));
        }

        [Fact]
        public void LocateClampsNegativePositionsToZero()
        {
            var console = NewConsole();
            console.locate(-3, -2);
            console.print("A");
            // (-3,-2) is clamped to (0,0), and printing one character moves the cursor to (1,0).
            Assert.Equal(new Point(1, 0), console.getCursor());
            Assert.Equal("A", Row(console, 0));
        }

        [Fact]
        public void CursorKeysEndTheInsertLink()
        {
            var console = NewConsole();
            // Exactly one full row of "a", so typing at column 0 in insert mode must push the last
            // "a" into a new continuation row.
            console.print(new string('a', console.getConsoleSize().Width));
            console.locate(0, 3);
            console.print("zzz");
            console.locate(0, 0);
            console.keyDown(new KeyEventArgs(Keys.Insert));
            console.keyPress(new KeyPressEventArgs('b'));
            Assert.Equal("a", Row(console, 1));
            // The new continuation row 1 pushes "zzz" from row 3 down to row 4.
            Assert.Equal("zzz", Row(console, 4));
            for (int i = 0; i < 3; i++)
            {
                console.keyDown(new KeyEventArgs(Keys.Down));
            }
            console.keyPress(new KeyPressEventArgs('x'));
            // After three Down keys the cursor is at column 1 of row 3, and "zzz" stays on row 4,
            // so typing there no longer inserts rows.
            Assert.Equal(" x", Row(console, 3));
            Assert.Equal("zzz", Row(console, 4));

            // The mouse moves the cursor too: "x" is now on row 4 and "zzz" on row 5.
            console.locate(0, 0);
            console.keyPress(new KeyPressEventArgs('c'));
            var size = console.Size = console.ScreenSize;
            var cells = console.getConsoleSize();
            // The point lies 2.5 cell widths and 4.5 cell heights in, the middle of column 2 on
            // row 4; Size is set to ScreenSize first so pixels map to cells by the full screen.
            console.setCursor(new Point(5 * size.Width / (2 * cells.Width), 9 * size.Height / (2 * cells.Height)));
            console.keyPress(new KeyPressEventArgs('y'));
            Assert.Equal(" xy", Row(console, 4));
            Assert.Equal("zzz", Row(console, 5));
        }

        [Fact]
        public void InsertOnTheLastRowScrollsUpToOpenItsContinuation()
        {
            var console = NewConsole();
            var size = console.getConsoleSize();
            console.locate(0, size.Height - 2);
            console.print(new string('a', size.Width));
            console.locate(0, size.Height - 2);
            console.keyDown(new KeyEventArgs(Keys.Insert));
            // Width+1 letters "b" plus the width letters "a" make 2*width+1 characters, which fill
            // rows of width, width and 1. The last row has no room for the third row, so the
            // screen scrolls up one row and the rows land on height-3, height-2 and height-1.
            for (int i = 0; i <= size.Width; i++)
            {
                console.keyPress(new KeyPressEventArgs('b'));
            }
            Assert.Equal(new string('b', size.Width), Row(console, size.Height - 3));
            Assert.Equal("b" + new string('a', size.Width - 1), Row(console, size.Height - 2));
            Assert.Equal("a", Row(console, size.Height - 1));
        }
    }
}
