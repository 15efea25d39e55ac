/*
 * Checks interpreter behaviour through Basic.Run, which takes source lines and returns all the
 * text printed. Numbered lines are stored silently; a direct statement adds "Ready" after its
 * output, and an error prints only its message. The tests cover string and math functions, RENUM,
 * REM, direct IF and ON, INPUT, error messages, Unicode names, culture-independent parsing and
 * GREAD.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace quataLor.Tests
{
    public class InterpreterTests
    {
        [Fact]
        public void StringFunctionsRunAsAProgram()
        {
            var basic = new Basic();
            var output = basic.Run("10 A$=\"HELLO\"", "20 PRINT LEFT$(A$,2), CHR$(65), STRING$(3,\"ab\"), STR$(42), HEX$(255)", "RUN");
            // STRING$ repeats the whole second argument, so STRING$(3,"ab") gives "ababab", and
            // HEX$(255) gives "FF".
            Assert.Equal("HE\tA\tababab\t42\tFF\nReady\n", output);
        }

        [Fact]
        public void RenumFollowsEveryJumpTarget()
        {
            var basic = new Basic();
            basic.Run("10 A=1:B=1", "20 IF A=B THEN 50", "30 END", "50 PRINT \"HELLO\": GOTO 70", "60 END", "70 PRINT \"yes\" ' 『メモ』", "RENUM 100,10,10");
            // Renumbering from 100 in steps of 10 maps 50 to 130 and 70 to 150, and the THEN and
            // GOTO targets follow, while the comment text is kept unchanged.
            Assert.Equal("  100 A=1:B=1\n  110 if A=B then 130\n  120 end\n  130 print \"HELLO\": goto 150\n  140 end\n  150 print \"yes\" ' 『メモ』\nReady\n", basic.Run("LIST"));
            Assert.Equal("HELLO\nyes\nReady\n", basic.Run("RUN"));

            basic.Run("NEW", "10 PRINT \"あ\"", "20 GOTO 10");
            // With only a start given, the step is 10: 10 becomes 100 and 20 becomes 110, and GOTO
            // 10 becomes GOTO 100.
            Assert.Equal("Ready\n", basic.Run("RENUM 100"));
            Assert.Equal("  100 print \"あ\"\n  110 goto 100\nReady\n", basic.Run("LIST"));
        }

        [Fact]
        public void IntIsTheGreatestIntegerNotAbove()
        {
            // INT rounds down, so INT(-2.5) is -3, not -2.
            Assert.Equal("2\t3\t-3\nReady\n", new Basic().Run("PRINT INT(2.7), INT(3.5), INT(-2.5)"));
        }

        [Fact]
        public void RemarksEndTheDirectLineAndTheProgramLine()
        {
            var basic = new Basic();
            Assert.Equal("1\nReady\n", basic.Run("PRINT 1: REM x"));
            Assert.Equal("1\nReady\n", basic.Run("PRINT 1 ' x"));
            Assert.Equal("Ready\n", basic.Run("DATA 1,2"));
            // REM ends the whole line, so PRINT 3 after it never runs.
            Assert.Equal("1\n2\nReady\n", basic.Run("10 PRINT 1: REM x: PRINT 3", "20 PRINT 2", "RUN"));
        }

        [Fact]
        public void IfAndOnInDirectModeRunTheProgram()
        {
            var basic = new Basic();
            Assert.Equal("Ready\n", basic.Run("IF 0 THEN PRINT \"X\""));
            basic.Run("10 PRINT \"TEN\"");
            // A direct IF with a line number runs the stored program from that line.
            Assert.Equal("TEN\nReady\n", basic.Run("IF 1 THEN 10"));
            Assert.Equal("TEN\nReady\n", basic.Run("ON 0 GOTO 10"));
        }

        [Fact]
        public void InputAllowsABlankBeforeTheVariable()
        {
            var basic = new Basic();
            basic.Inputs.Enqueue("42");
            // A space before A% is accepted, and the queued answer follows the prompt directly on
            // the screen.
            Assert.Equal("Age42\nReady\n", basic.Run("10 INPUT \"Age\"; A%", "20 PRINT A%", "RUN"));
        }

        [Fact]
        public void RunToAMissingLineOrLabelIsAnError()
        {
            var basic = new Basic();
            basic.Run("10 PRINT 1");
            // A missing target prints only the error and no "Ready".
            Assert.Equal("Undefined line number\n", basic.Run("RUN 100"));
            Assert.Equal("Undefined label\n", basic.Run("RUN *NOPE"));
        }

        [Fact]
        public void ListPastTheLastLineListsNothing()
        {
            var basic = new Basic();
            basic.Run("10 PRINT 1");
            Assert.Equal("Ready\n", basic.Run("LIST 1000"));
        }

        [Fact]
        public void FunctionCallsAreArguments()
        {
            var basic = new Basic();
            Assert.Equal("66\nReady\n", basic.Run("PRINT ASC(CHR$(66))"));
            Assert.Equal("EL\nReady\n", basic.Run("PRINT LEFT$(MID$(\"HELLO\",1),2)"));
            // The assignment prints only "Ready", and SIN(RADIAN(90)) then prints exactly 1.
            Assert.Equal("Ready\n1\nReady\n", basic.Run("B=SIN(RADIAN(90))", "PRINT B"));
            var output = basic.Run("PRINT RADIAN(180), DEGREE(3.1415927)");
            // Only the leading digits of RADIAN(180) are compared, while DEGREE(3.1415927) has to
            // print exactly 180.
            Assert.StartsWith("3.14159", output);
            Assert.EndsWith("\t180\nReady\n", output);
        }

        [Fact]
        public void NamesMayStartWithAnyLetterAndLineNumbersStopAt65535()
        {
            var basic = new Basic();
            Assert.Equal("Ready\n6\nReady\n", basic.Run("点=3", "PRINT 点*2"));
            // 70000 is above 65535, so the line is rejected, and the empty LIST shows nothing was
            // stored.
            Assert.Equal("Out of range\n", basic.Run("70000 PRINT 1"));
            Assert.Equal("Ready\n", basic.Run("LIST"));
        }

        [Fact]
        public void TheSourceReadsAndListsAlikeInEveryCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // German culture uses a comma as the decimal point, but "1.5" must still parse and
                // list with a point.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                var basic = new Basic();
                Assert.Equal("3\nReady\n", basic.Run("PRINT 1.5*2"));
                basic.Run("10 A=2.5");
                Assert.Equal("   10 A=2.5\nReady\n", basic.Run("LIST"));
                // Turkish casing maps "I" to a dotless i, which would break keyword matching if it
                // were culture-dependent.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR");
                Assert.Equal("1\nReady\n", basic.Run("PRINT 1"));
            }
            finally
            {
                // The culture is restored even when an assert fails, because the thread is shared
                // with later tests.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void GreadTakesItsPatternFromAnArray()
        {
            var basic = new Basic();
            basic.Run("DIM P%(2)", "P%(1)=5", "GREAD G@ P%(0)");
            // DIM P%(2) has three elements, 0 to 2, and the pattern must copy all of them in
            // order.
            Assert.Equal(new[] { 0, 5, 0 }, basic.Pattern.Cast<int>());
        }

        [Fact]
        public void GrectChecksBothSizeValues()
        {
            // A string as the second size value must be rejected like a missing one.
            Assert.Equal("Missing parameter\n", new Basic().Run("GRECT (0,0),(10,\"a\")"));
        }
    }
}
