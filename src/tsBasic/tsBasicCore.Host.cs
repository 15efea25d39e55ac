/*
 * Gives the interpreter core its default host: text I/O through the system console, program and
 * data files, and stubs for graphics, sprites, sound and sensors. A host subclass replaces these
 * virtual members. Relative file names are built by joining localPath(),
 * machineState.currentDirectory and the name, with no separators added, so each piece has to carry
 * its own. The file members catch every exception and report false or null, except fopen, whose
 * exceptions reach the caller. The stubs print "Not Supported" and return a neutral value, such as
 * null, false, -1, an empty vector or a transparent colour.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace tsBasic
{
    partial class tsBasicCore
    {
        public struct VERSION
        {
            public string ProductName;
            public string VersionName;
            public string Copyright;
        }

        public struct SENSOR_VECTOR
        {
            public float x;
            public float y;
            public float z;
            public float w;
        }

        public virtual VERSION getVersion()
        {
            VERSION version;
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            version.ProductName = versionInfo.ProductName;
            version.VersionName = versionInfo.FileVersion;
            version.Copyright = versionInfo.LegalCopyright;
            return version;
        }

        /// <summary>
        /// Hook for console output; a host overrides it and the other virtual members to supply its
        /// own I/O, graphics, sprites, sound and sensors.
        /// </summary>
        public virtual void print(string str)
        {
            Console.Write(str);
        }

        public virtual void cls()
        {
            Console.Clear();
        }

        public virtual void locate(int x, int y)
        {
            Console.SetCursorPosition(x, y);
        }

        public virtual string inkey()
        {
            // Never blocks; it returns an empty string when no key is waiting and otherwise the
            // ConsoleKey name, such as "A" or "Enter", and ReadKey also echoes the key.
            if (Console.KeyAvailable)
            {
                return Console.ReadKey().Key.ToString();
            }
            return "";
        }

        public virtual string input()
        {
            // Blocks until a whole line is entered.
            return Console.ReadLine();
        }

        public virtual bool getKeyState(int key)
        {
            return false;
        }

        /// <summary>
        /// Each file line goes through analysis, so lines with numbers are stored and lines without
        /// run immediately.
        /// </summary>
        public virtual bool load(string fname)
        {
            try
            {
                if (!Path.IsPathRooted(fname))
                {
                    // Example: with localPath() ".../SaveData/" and a current directory of "sub/",
                    // "a.bas" resolves to ".../SaveData/sub/a.bas".
                    fname = localPath() + machineState.currentDirectory + fname;
                }
                using (StreamReader sr = new StreamReader(fname))
                {
                    // Peek returns -1 at the end of the stream, which ends the loop after the last
                    // line.
                    while (sr.Peek() >= 0)
                    {
                        analysis(sr.ReadLine());
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Lines read before a failure have already been passed to analysis and stay
                // applied.
                return false;
            }
        }

        /// <summary>
        /// Writes each line as "number source", the same form load reads back.
        /// </summary>
        public virtual bool save(string fname)
        {
            try
            {
                if (!Path.IsPathRooted(fname))
                {
                    fname = localPath() + machineState.currentDirectory + fname;
                }
                // The parent folder is created first, so saving into a folder that does not exist
                // yet still works.
                Directory.CreateDirectory(Path.GetDirectoryName(fname));
                // The false argument overwrites any existing file instead of appending.
                using (StreamWriter sw = new StreamWriter(fname, false))
                {
                    foreach (var code in machineState.code)
                    {
                        // getSourceString turns each stored line back into text, so the file holds
                        // plain source.
                        sw.WriteLine(code.line.ToString() + " " + getSourceString(code.code));
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns {directories, files} matching the pattern, or null if the search throws.
        /// </summary>
        public virtual string[][] searchFile(string path, string pattern, SearchOption option)
        {
            try
            {
                // Both lists use the same pattern and option; a missing or invalid path throws,
                // which the caller sees as null.
                var dir = Directory.GetDirectories(path, pattern, option);
                var files = Directory.GetFiles(path, pattern, option);
                return new string[][] { dir, files };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Root for all relative file names; CHDIR paths are relative to it.
        /// </summary>
        public virtual string localPath()
        {
            // Built from the process's current directory at each call, so changing
            // Environment.CurrentDirectory moves the save root.
            return Environment.CurrentDirectory + "/SaveData/";
        }

        public virtual bool delete(string fname)
        {
            try
            {
                if (!Path.IsPathRooted(fname))
                {
                    fname = localPath() + machineState.currentDirectory + fname;
                }
                // A file is tried before a folder, and a folder is deleted with everything inside
                // it; a name that matches neither returns false.
                if (File.Exists(fname))
                {
                    File.Delete(fname);
                    return true;
                }
                else if (Directory.Exists(fname))
                {
                    Directory.Delete(fname, true);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public virtual bool mkdir(string path)
        {
            try
            {
                // An existing folder also gives true, and CreateDirectory makes any missing parent
                // folders.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closing the reader or writer also closes the FileStream under it; any other object is
        /// ignored.
        /// </summary>
        public virtual void fclose(object filePt)
        {
            if (filePt as BinaryReader != null)
            {
                (filePt as BinaryReader).Close();
                return;
            }
            else if (filePt as BinaryWriter != null)
            {
                (filePt as BinaryWriter).Close();
            }
        }

        /// <summary>
        /// Mode 0 opens an existing file for reading; mode 1 creates one for writing, emptying any
        /// file of that name.
        /// </summary>
        public virtual object fopen(string fname, int mode)
        {
            // Unlike load and save, the name is always joined to localPath() and the current
            // directory, whether or not it is rooted.
            fname = localPath() + machineState.currentDirectory + fname;
            switch (mode)
            {
                case 0:
                    // FileMode.Open throws when the file is missing, and that exception is not
                    // caught here.
                    return new BinaryReader(new FileStream(fname, FileMode.Open));
                case 1:
                    // FileMode.Create empties any existing file of that name, so writing starts
                    // from an empty file.
                    return new BinaryWriter(new FileStream(fname, FileMode.Create));
                default:
                    return null;
            }
        }

        /// <summary>
        /// From here on the graphics, sprite, sound and sensor members only report that they are
        /// unsupported, so a program that uses them keeps running.
        /// </summary>
        public virtual void gcls(int screen)
        {
            print("Not Supported\n");
        }

        public virtual void line(int screen, System.Drawing.Point p1, System.Drawing.Point p2, System.Drawing.Color col, int mode = 0, bool da = false)
        {
            print("Not Supported\n");
        }

        public virtual void circle(int screen, System.Drawing.Rectangle rect, System.Drawing.Color col, bool fill, int start, int step, bool da = false)
        {
            print("Not Supported\n");
        }

        public virtual void paint(int screen, System.Drawing.Point p, System.Drawing.Color col, bool da = false)
        {
            print("Not Supported\n");
        }

        public virtual void pset(int screen, System.Drawing.Point p, System.Drawing.Color col, bool da = false)
        {
            print("Not Supported\n");
        }

        public virtual System.Drawing.Color point(int screen, System.Drawing.Point p)
        {
            print("Not Supported\n");
            // Alpha 0 means nothing is drawn, which is also how the console tests read an
            // untouched pixel.
            return System.Drawing.Color.FromArgb(0, 0, 0, 0);
        }

        public virtual void gput(int screen, System.Drawing.Point p, object graphic, System.Drawing.SizeF scale, bool da = false)
        {
            print("Not Supported\n");
        }

        public virtual object gget(int screen, System.Drawing.Point p, System.Drawing.Size size)
        {
            print("Not Supported\n");
            return null;
        }

        public virtual object gload(string fname)
        {
            print("Not Supported\n");
            return null;
        }

        public virtual bool gsave(string fname, object graphic)
        {
            print("Not Supported\n");
            return false;
        }

        /// <summary>
        /// Returns the message instead of printing it.
        /// </summary>
        public virtual string getExpInfo(object obj)
        {
            return "Not Supported";
        }

        public virtual void grect(int screen, System.Drawing.Rectangle rect, System.Drawing.Color color)
        {
            print("Not Supported");
        }

        public virtual void roll(int screen, int x, int y)
        {
            print("Not Supported");
        }

        public virtual object createPattern(int w, int h, int dim, int td, int[,,] data)
        {
            print("Not Supported");
            return null;
        }

        public virtual void sput(int id, System.Drawing.Point pos, object graphic, System.Drawing.SizeF scale)
        {
            print("Not Supported");
        }

        public virtual void scls(int id)
        {
            print("Not Supported");
        }

        public virtual object sload(string fname)
        {
            print("Not Supported");
            return null;
        }

        public virtual void splay(object player, bool loop)
        {
            print("Not Supported");
        }

        public virtual void sstop(object player)
        {
            print("Not Supported");
        }

        public virtual void screen(int width, int height)
        {
            print("Not Supported");
        }

        public virtual float touchPoint(int p1, int p2)
        {
            print("Not Supported");
            // -1 stands for no touch value.
            return -1;
        }

        public virtual void enableOrientation(bool enable)
        {
            print("No Supported");
        }

        public virtual SENSOR_VECTOR orientationVector()
        {
            print("Not Supported");
            // A default vector has all four components at zero.
            return new SENSOR_VECTOR();
        }

        /// <summary>
        /// -1 from the environment getters means the host supplies no value.
        /// </summary>
        public virtual int getConsoleWidth()
        {
            return -1;
        }

        public virtual int getConsoleHeight()
        {
            return -1;
        }

        public virtual int getScreenWidth()
        {
            return -1;
        }

        public virtual int getScreenHeight()
        {
            return -1;
        }

        public virtual int getGraphicScreen()
        {
            return -1;
        }
    }
}
