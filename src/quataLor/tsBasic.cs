/*
 * Connects the interpreter's BASIC statements, overridden from tsBasicCore, to the form's console:
 * text output, keyboard input, drawing on numbered graphic screens, bitmap load and save, and
 * touch queries. Nearly every call forwards to mainForm.Console or reads mainForm fields. Drawing
 * calls check the screen number against getScreenNum first. line, circle and point report a number
 * that is too large through errorPrint, while paint, pset and grect skip it silently. input blocks
 * until inputFlag is cleared elsewhere and then returns inputString, so inputString must be set
 * before the flag is cleared.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using tsBasic;
namespace quataLor
{
	class tsBasic : tsBasicCore
	{
        /// <summary>
        /// Set true by input when it starts waiting; the wait ends only when this becomes false.
        /// </summary>
        internal bool inputFlag;
        internal string inputString;
        /// <summary>
        /// Returned as it stands by inkey; this class never sets or clears it.
        /// </summary>
        internal string inkeyString;

        /// <summary>
        /// Win32 GetKeyState; the high bit of its 16-bit result is set while the key is held down.
        /// </summary>
        [DllImport("user32.dll")]
        static extern Int16 GetKeyState(int nVirtKey);

        private const string ERRSTR_INVALID_SCREEN_NUMBER = "Invalid screen number";

        MainForm mainForm;

        public tsBasic(MainForm form)
		{
            mainForm = form;
        }

        public override void print(string str)
        {
            mainForm.Console.print(str);
        }

        public override void cls()
        {
            mainForm.Console.cls();
        }

        public override void locate(int x, int y)
        {
            mainForm.Console.locate(x, y);
        }

        public override string input()
        {
            inputFlag = true;
            mainForm.Console.setRefresh();
            // Each pass calls basicRefresh, which keeps the form processing while the program
            // waits for its line of input.
            while (inputFlag)
            {
                mainForm.basicRefresh();
            }
            return inputString;
        }

        public override string inkey()
        {
            return inkeyString;
        }

        public override bool getKeyState(int key)
        {
            // Masking with 0x8000 keeps only the key-down bit and ignores the toggle bit; for
            // example, 0xFF81 (-127) gives true.
            return (GetKeyState(key) & 0x8000) != 0;
        }

        public override void gcls(int screen)
        {
            int screenNum = mainForm.Console.getScreenNum();
            // A negative screen clears every screen; with three screens, gcls(-1) clears 0, 1 and
            // 2.
            if (screen < 0)
            {
                for(int i=0; i < screenNum; i++)
                {
                    mainForm.Console.gcls(i);
                }
                return;
            }
            if (screen < screenNum)
            {
                mainForm.Console.gcls(screen);
            }
            else
            {
                errorPrint(ERRSTR_INVALID_SCREEN_NUMBER);
            }
        }

        public override void line(int screen, Point p1, Point p2, Color col, int mode = 0, bool da = false)
        {
            // Only the upper bound is checked; a negative screen number is passed on to the
            // console unchanged.
            if(screen < mainForm.Console.getScreenNum())
            {
                mainForm.Console.line(screen, p1, p2, col, mode, da);
            }
            else
            {
                errorPrint(ERRSTR_INVALID_SCREEN_NUMBER);
            }
        }

        public override void circle(int screen, Rectangle rect, Color col, bool fill, int start, int step, bool da = false)
        {
            if (screen < mainForm.Console.getScreenNum())
            {
                mainForm.Console.circle(screen, rect, col, fill, start, step, da);
            }
            else
            {
                errorPrint(ERRSTR_INVALID_SCREEN_NUMBER);
            }
        }
        
        public override void paint(int screen, Point p, Color col, bool da = false)
        {
            // Unlike line and circle, an out-of-range screen is ignored here without an error.
            if (screen < mainForm.Console.getScreenNum())
            {
                mainForm.Console.paint(screen, p, col, da);
            }
        }

        public override void pset(int screen, Point p, Color col, bool da = false)
        {
            if (screen < mainForm.Console.getScreenNum())
            {
                mainForm.Console.pset(screen, p, col, da);
            }
        }

        public override Color point(int screen, Point p)
        {
            if (screen < mainForm.Console.getScreenNum())
            {
                return mainForm.Console.point(screen, p);
            }
            else
            {
                errorPrint(ERRSTR_INVALID_SCREEN_NUMBER);
            }
            // Reached only after the error; returns fully transparent black.
            return Color.FromArgb(0,0,0,0);
        }

        public override void gput(int screen, Point p, Object graphic, SizeF scale, bool da = false)
        {
            // The is-Bitmap test alone also rejects null. A non-Bitmap object is reported as a
            // missing parameter, and scale is never passed to the console.
            if (graphic == null || !(graphic is Bitmap))
            {
                errorPrint(ERRSTR_MISSING_PARAMETER);
                return;
            }
            if (screen < mainForm.Console.getScreenNum())
            {
                mainForm.Console.gput(screen, p, graphic as Bitmap, da);
            }
        }

        public override Object gget(int screen, Point p, Size size)
        {
            // No screen check is made here; the number goes to the console as given.
            return mainForm.Console.gget(screen, p, size);
        }


        public override Object gload(String fname)
        {
            try
            {
                if (!System.IO.Path.IsPathRooted(fname))
                {
                    // Relative names resolve under SaveData in the current directory, so "a.png"
                    // becomes the current directory + "/SaveData/a.png", the same rule gsave uses.
                    fname = Environment.CurrentDirectory + "/SaveData/" + fname;
                }
                // The bitmap is read from a copy of the file's bytes, so the file is not kept
                // locked and a later GSAVE to it succeeds.
                return new Bitmap(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(fname)));
            }
            catch (Exception)
            {
                // Any failure, such as a missing file or unreadable image data, yields null
                // instead of an exception.
                return null;
            }
        }

        public override bool gsave(string fname, Object graphic)
        {
            if (!System.IO.Path.IsPathRooted(fname))
            {
                fname = Environment.CurrentDirectory + "/SaveData/" + fname;
            }
            // A graphic that is not a Bitmap reaches the console as null.
            return mainForm.Console.gsave(fname, graphic as Bitmap);
        }

        public override void grect(int screen, Rectangle rect, Color col)
        {
            if (screen < mainForm.Console.getScreenNum())
            {
                mainForm.Console.drawRectangle(screen, rect, col);
            }
        }

        public override void roll(int screen, int x, int y)
        {
            // No screen-number check is made before scrolling.
            mainForm.Console.roll(screen, x, y);
        }

        public override float touchPoint(int p1, int p2)
        {
            // Only p1 = 0 is handled: p2 0 gives the touch type, 1 and 2 the current X and Y, 3
            // and 4 the start X and Y. Any other pair returns 0.
            if (p1 == 0)
            {
                switch (p2)
                {
                    case 0:
                        return mainForm.touchInfo.type;
                    case 1:
                        return mainForm.touchInfo.point.X;
                    case 2:
                        return mainForm.touchInfo.point.Y;
                    case 3:
                        return mainForm.touchInfo.start.X;
                    case 4:
                        return mainForm.touchInfo.start.Y;
                }
            }
            return 0;
        }

        public override int getConsoleWidth()
        {
            return mainForm.Console.getConsoleSize().Width;
        }

        public override int getConsoleHeight()
        {
            return mainForm.Console.getConsoleSize().Height;
        }

        public override int getScreenWidth()
        {
            return mainForm.Console.getScreenSize().Width;
        }

        public override int getScreenHeight()
        {
            return mainForm.Console.getScreenSize().Height;
        }

        public override int getGraphicScreen()
        {
            // Returns the number of graphic screens, not a currently selected screen.
            return mainForm.Console.getScreenNum();
        }
    }
}
