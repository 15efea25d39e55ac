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
            Assert.Equal("HE\tA\tababab\t42\tFF\nReady\n", output);
        }
    }
}
