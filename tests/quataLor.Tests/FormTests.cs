/*
 * Drives a real MainForm through TestForm: lines are typed in, messages are pumped until the
 * screen text meets a condition, and keys and mouse events are injected. The tests check that
 * typed lines are stored and run, that INPUT takes only the text after its prompt, that INKEY$ and
 * Esc behave while a program runs, that TOUCH.INFO follows the mouse, and that KEY_STATE reads the
 * physical keyboard. Parallel runs are turned off for the whole assembly, because these tests
 * share the window, the keyboard, the current directory and the thread culture.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace quataLor.Tests
{
    public class FormTests
    {
        [Fact]
        public void TypedLinesAreStoredAndRun()
        {
            using (var form = new TestForm())
            {
                form.EnterLine("10 PRINT \"ABC\"");
                form.EnterLine("20 PRINT 1+2");
                var screen = form.Run("RUN");
                // The typed RUN is echoed on the screen before the program's output.
                Assert.True(screen.Contains("\nRUN\nABC\n3\nReady"), screen);
                screen = form.Run("LIST");
                // LIST right-aligns line numbers in five columns and writes keywords in lower
                // case.
                Assert.True(screen.Contains("\n   10 print \"ABC\"\n   20 print 1+2\nReady"), screen);
            }
        }

        [Fact]
        public void InputTakesOnlyTheTextAfterItsPrompt()
        {
            using (var form = new TestForm())
            {
                form.EnterLine("10 INPUT \"NAME\";N$");
                form.EnterLine("20 PRINT \"HI \"+N$");
                // The answer is typed only once the prompt is shown, so the screen reads "NAMEBOB"
                // while N$ receives only "BOB".
                form.TypeWhen(() => form.Screen().TrimEnd().EndsWith("NAME"), "BOB\r");
                var screen = form.Run("RUN");
                Assert.True(screen.Contains("\nNAMEBOB\nHI BOB\nReady"), screen);
            }
        }

        [Fact]
        public void KeysWhileRunningGoToInkeyAndEscBreaks()
        {
            using (var form = new TestForm())
            {
                form.EnterLine("10 PRINT INKEY$;");
                form.EnterLine("20 GOTO 10");
                form.EnterLine("RUN");
                // A condition that is never true just pumps messages for the given time, so here
                // the program gets time to start.
                form.PumpUntil(() => false, 200);
                form.Type("k");
                Assert.True(form.PumpUntil(() => form.Screen().Contains("kkk")), form.Screen());
                // The key reached INKEY$ and not the line editor, so no "k" follows the echoed
                // RUN.
                Assert.DoesNotContain("RUNk", form.Screen());
                form.Up(Keys.K);
                form.PumpUntil(() => false, 100);
                var released = form.Screen();
                form.PumpUntil(() => false, 200);
                // After the key is released INKEY$ is empty, so the screen must stop changing.
                Assert.Equal(released, form.Screen());
                form.Down(Keys.Escape);
                Assert.True(form.PumpUntil(() => form.Screen().Contains("Break!")), form.Screen());
            }
        }

        [Fact]
        public void TouchInfoFollowsTheMouseWhileItsButtonIsDown()
        {
            using (var form = new TestForm())
            {
                // Waits until the mouse is dragged; TOUCH.INFO(0,1..4) then give the current point
                // and the press point, so the expected output is 120 70 100 50.
                form.EnterLine("10 IF TOUCH.INFO(0,0)<>2 THEN 10");
                form.EnterLine("20 A=TOUCH.INFO(0,1):B=TOUCH.INFO(0,2)");
                form.EnterLine("30 C=TOUCH.INFO(0,3):D=TOUCH.INFO(0,4)");
                form.EnterLine("40 PRINT A \" \" B \" \" C \" \" D");
                form.EnterLine("50 IF TOUCH.INFO(0,0)<>0 THEN 50");
                form.EnterLine("60 PRINT \"UP\"");
                form.EnterLine("RUN");
                form.PumpUntil(() => false, 100);
                form.Mouse("MouseDown", MouseButtons.Left, 100, 50);
                form.Mouse("MouseMove", MouseButtons.Left, 120, 70);
                Assert.True(form.PumpUntil(() => form.Screen().Contains("\n120 70 100 50\n")), form.Screen());
                form.Mouse("MouseUp", MouseButtons.Left, 120, 70);
                Assert.True(form.PumpUntil(() => form.Screen().Contains("\n120 70 100 50\nUP\nReady")), form.Screen());
            }
        }

        [Fact]
        public void KeyStateIsTrueOnlyWhileTheKeyIsHeld()
        {
            using (var form = new TestForm())
            {
                // The key is pressed on the system keyboard, not through form events, so KEY_STATE
                // has to read the real keyboard state: -1 while held and 0 once released.
                Xdotool("keydown space");
                var screen = form.Run("PRINT KEY_STATE(32)");
                Xdotool("keyup space");
                Assert.True(screen.Contains("\n-1\nReady"), screen);
                screen = form.Run("PRINT KEY_STATE(32)");
                Assert.EndsWith("\n0\nReady", screen.TrimEnd());
            }
        }

        static void Xdotool(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
            {
                // Waits for the command to exit, so the key is already down or up before the next
                // statement runs.
                process.WaitForExit();
            }
        }
    }
}
