/*
 * Runs the file statements through Basic.Run against real folders and compares the files on disk
 * and the program output. Because localPath() follows the process's current directory, every test
 * switches it to a new temporary folder with a SaveData folder inside, and Dispose switches back
 * and removes the folder.
 */
using System;
using System.IO;
using Xunit;

namespace quataLor.Tests
{
    /// <summary>
    /// Each test runs in a folder of its own, whose SaveData/ the file statements use.
    /// </summary>
    public class FileTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this is the directory from before
        /// the switch.
        /// </summary>
        readonly string previous = Environment.CurrentDirectory;
        readonly string saveData;

        public FileTests()
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            saveData = Directory.CreateDirectory("SaveData").FullName;
        }

        public void Dispose()
        {
            var folder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = previous;
            // The original directory is restored first, so the folder being deleted is no longer
            // the current directory.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void IntFloatAndStringRoundTrip()
        {
            var basic = new Basic();
            basic.Run("F@=FOPEN \"d.bin\",\"w\"", "FWRITE 200,F@", "FWRITE 1.5,F@", "FWRITE \"hello\",F@", "FCLOSE F@");
            // Checks the exact bytes written; the values are then read back with FREAD into an
            // integer, a float and a string variable.
            Assert.Equal(new byte[] { 200, 0, 0, 0, 0, 0, 0xC0, 0x3F, (byte)'h', (byte)'e', (byte)'l', (byte)'l', (byte)'o' }, File.ReadAllBytes(Path.Combine(saveData, "d.bin")));
            basic.Run("G@=FOPEN \"d.bin\",\"r\"", "FREAD X%,G@", "FREAD Y,G@", "FREAD S$,G@", "FCLOSE G@");
            // Commas in PRINT separate values with tabs, and a direct statement ends its output
            // with "Ready".
            Assert.Equal("200\t1.5\thello\nReady\n", basic.Run("PRINT X%, Y, S$"));
        }

        [Fact]
        public void FopenForWritingStartsTheFileEmpty()
        {
            var path = Path.Combine(saveData, "d.bin");
            File.WriteAllText(path, "old contents");
            // Only the single byte 7 may remain, which shows that "w" empties the old file.
            new Basic().Run("F@=FOPEN \"d.bin\",\"w\"", "FWRITE 7,F@,1", "FCLOSE F@");
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(path));
        }

        [Fact]
        public void KillResolvesNamesInTheCurrentDirectory()
        {
            File.WriteAllText(Path.Combine(saveData, "a.bas"), "");
            var basic = new Basic();
            // After CHDIR, SAVE and KILL both use "sub", so only the copy there is removed and the
            // same name at the top is left.
            basic.Run("MKDIR \"sub\"", "CHDIR \"sub\"", "SAVE \"a.bas\"", "KILL \"a.bas\"");
            Assert.False(File.Exists(Path.Combine(saveData, "sub", "a.bas")));
            Assert.True(File.Exists(Path.Combine(saveData, "a.bas")));
        }

        [Fact]
        public void FilesListsOnlyTheNamesMatchingItsPattern()
        {
            Directory.CreateDirectory(Path.Combine(saveData, "sub"));
            foreach (var name in new[] { "a.bas", "b.txt", "sub/c.bas", "sub/d.txt" })
            {
                File.WriteAllText(Path.Combine(saveData, name), "");
            }
            var basic = new Basic();
            // Only matches in the given folder are listed, each in quotes after a space; a pattern
            // with a folder part lists paths relative to the save root.
            Assert.Equal(" \"a.bas\"\nReady\n", basic.Run("FILES \"*.bas\""));
            Assert.Equal(" \"sub/c.bas\"\nReady\n", basic.Run("FILES \"sub/*.bas\""));
        }
    }
}
