/*
 * Emulates a BASIC-style screen inside a PictureBox. A grid of characters is rendered into a text
 * bitmap, and a set of transparent ARGB graphic layers is painted on top of it. initialize() must
 * run first: it allocates every buffer and derives the grid size from a font measurement. Key
 * handling, printing and drawing change the buffers and set refreshFlag. refresh() then redraws
 * the text, inverts the cursor cell and repaints, so OnPaint stretches the text bitmap and then
 * each layer in index order over the control. keyPress returns the trimmed current row when Enter
 * is pressed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace quataLor
{
	public class BasicConsole : System.Windows.Forms.PictureBox
	{
		/// <summary>
		/// SPACE is both the blank cell value and the threshold below which characters count as
		/// control codes and are not stored.
		/// </summary>
		private const char SPACE = ' ';

		[Category( "表示" ), Description( "コンソールで表示するフォントを指定します" ),
        DefaultValue(typeof(Font), "ＭＳ ゴシック, 16pt")
        ]
        public Font ConsoleFont { get; set; } = new Font("ＭＳ ゴシック", 16);

        [Category("表示"), Description("グラフィック画面の数を指定します"),
        DefaultValue(1)
        ]
        public int GraphicScreenNum { get; set; } = 1;

        [Category("表示"), Description("スクリーンサイズを指定します"),
        DefaultValue(typeof(Size), "640, 480")
        ]
        public Size ScreenSize { get; set; } = new Size(640,480);

        /// <summary>
        /// Stays false until initialize() sets it; until then OnPaint and refresh() draw nothing,
        /// so painting never touches unallocated bitmaps.
        /// </summary>
        public	bool	screenEnable;
		/// <summary>
		/// Set by the editing and drawing methods and cleared by refresh(), so repeated refresh()
		/// calls without changes do no work.
		/// </summary>
		private	bool	refreshFlag = false;

        /// <summary>
        /// GraphicScreenNum layers in 32bpp ARGB; a cleared layer is fully transparent, and a
        /// higher index is drawn over a lower one.
        /// </summary>
        private Bitmap[]    graphicScreen;
        private Bitmap      textScreen;
        /// <summary>
        /// Rows of cells, indexed text[row][column], sized consoleSize.Height by consoleSize.Width
        /// and kept filled with SPACE where empty.
        /// </summary>
        private char[][]	text;
        /// <summary>
        /// One blank row that cls() copies over every row of text.
        /// </summary>
        private char[]		lineSpace;
		private SizeF		fontSize;
		private Size		consoleSize;
		/// <summary>
		/// Position in character cells; cursorCheck() wraps it horizontally and clamps or scrolls
		/// it vertically after moves.
		/// </summary>
		private Point		cursor = new Point( 0, 0 );
		private bool		insertMode = false;
		/// <summary>
		/// Either 0 or 1: 1 means insert mode has opened a continuation line directly below the
		/// cursor row, so inserted characters push overflow into that row.
		/// </summary>
		private int			insertLink = 0;
		private IContainer components;

		public BasicConsole()
		{
			InitializeComponent();
		}

		/// <summary>
		/// コンソールの初期化処理
		/// </summary>
		public void	initialize()
		{
			// テキスト画面作成
			textScreen = new Bitmap( ScreenSize.Width, ScreenSize.Height );
            graphicScreen = new Bitmap[ GraphicScreenNum ];
            for( int i=0; i<GraphicScreenNum; i++ )
            {
                graphicScreen[i] = new Bitmap( ScreenSize.Width, ScreenSize.Height, PixelFormat.Format32bppArgb );
            }

            // フォントサイズ計算
            using( Graphics g = Graphics.FromImage( textScreen ) )
			{
				// Measuring 1000 digits and dividing by 1000 spreads the fixed padding of
				// MeasureString over many characters; e.g. a measured width of 8050 px gives 8.05
				// px per cell.
				fontSize = g.MeasureString( new string( '0', 1000 ), ConsoleFont );
				// The grid then has ScreenSize.Width / cell width columns and (ScreenSize.Height +
				// Font.Height / 8) / Font.Height rows, both truncated, so a bottom row counts when
				// about seven eighths of it fits; e.g. 480 px with a 22 px font gives (480 + 2) /
				// 22 = 21 rows.
				fontSize.Width /= 1000.0f;
			}

			// コンソールのサイズ決定
			consoleSize = new Size( (int)( ScreenSize.Width / fontSize.Width ),
									(int)( (float)( ScreenSize.Height + ConsoleFont.Height / 8 ) / (float)ConsoleFont.Height ) );

			// テキスト表示用バッファ作成
			text = new char[ consoleSize.Height ][];
			for( int y=0; y<consoleSize.Height; y++ )
			{
				text[y] = new char[ consoleSize.Width ];
				for( int x=0; x<consoleSize.Width; x++ )
				{
					text[y][x] = SPACE;
				}
			}

			lineSpace = new char[ consoleSize.Width ];
			for( int x=0; x<consoleSize.Width; x++ )
			{
				lineSpace[x] = SPACE;
			}

			// Only now are all buffers ready for OnPaint and refresh().
			screenEnable = true;
		}

		/// <summary>
		/// 描画処理
		/// </summary>
		/// <param name="pe">描画イベント引数</param>
		protected override void OnPaint( PaintEventArgs pe )
		{
            if( screenEnable )
            {
                // The text bitmap is stretched to the control's current size, so the control may
                // be larger or smaller than ScreenSize.
                pe.Graphics.DrawImage( textScreen, 0, 0, this.Size.Width, this.Size.Height );
                for( int i=0; i<GraphicScreenNum; i++ )
                {
                    // Each layer is alpha-blended over what was drawn before, so text shows
                    // through the transparent pixels.
                    pe.Graphics.DrawImage( graphicScreen[i], 0, 0, this.Size.Width, this.Size.Height);
                }
            }
			base.OnPaint( pe );
		}

        /// <summary>
        /// テキスト描画
        /// </summary>
        private void drawText()
		{
			using( Graphics g = Graphics.FromImage( textScreen ) )
			{
				// The bitmap is rebuilt from text each time, which also wipes the previously
				// inverted cursor cell before drawCursor runs again.
				g.Clear( Color.Black );
				for( int y=0; y<consoleSize.Height; y++ )
				{
					// Rows are placed at y * ConsoleFont.Height, the same vertical step that
					// getCharPos uses for the cursor.
					g.DrawString( new string( text[y] ), ConsoleFont, Brushes.White, 0, y * ConsoleFont.Height );
				}
			}
		}

		/// <summary>
		/// 再描画
		/// </summary>
		/// <param name="cursorVisible">カーソルの表示/非表示</param>
		public void	refresh( bool cursorVisible = true )
		{
			// Nothing happens unless something changed since the last refresh; the cursor is drawn
			// after the text because it inverts pixels already on textScreen.
			if( screenEnable && refreshFlag )
			{
				// テキスト描画
				drawText();

				// カーソル描画
				if( cursorVisible )
				{
					drawCursor();
				}

				// 再描画
				this.Refresh();
				// Cleared only after the repaint, so changes made earlier are picked up by this
				// refresh.
				refreshFlag = false;
			}
		}

        /// <summary>
        /// 再描画フラグをセット
        /// </summary>
        public void setRefresh()
        {
            refreshFlag = true;
        }

        /// <summary>
        /// キー入力
        /// </summary>
        /// <param name="e">プレス情報</param>
        public string	keyPress( KeyPressEventArgs e )
		{
			string	result = null;

			if( e.KeyChar == '\r' )
			{
                // 行確定
                result = new string(text[cursor.Y]).TrimEnd('\x0020', '\x0009');
                cursor.X = 0;
				// On the last row this Y goes past the grid, and cursorCheck() below scrolls the
				// text up one row.
				cursor.Y++;
			}
            else if( e.KeyChar == '\b' )
            {
                if( cursor.X > 0 )
                {
                    // Moves the cells to the right of the cursor one place left over the deleted
                    // cell and blanks the last cell; at column 0 nothing is removed and rows are
                    // never joined.
                    Array.Copy( text[cursor.Y], cursor.X, text[cursor.Y], cursor.X - 1, consoleSize.Width - cursor.X );
                    text[cursor.Y][consoleSize.Width-1] = SPACE;
                    cursor.X--;
                }
            }
            else
            {
                // Other control characters change nothing here but still pass through
                // cursorCheck() and set the refresh flag.
                if( e.KeyChar >= SPACE )
				{
					if( insertMode )
					{
						// Insert mode: when the last cell of the current line (or of its
						// already-linked continuation line) is occupied, a blank continuation line
						// is opened below by shifting later lines down, and insertLink stays 1 so
						// following keystrokes keep spilling into that line. On the last row the text
						// is scrolled up one line first to make room for it.
						if( text[cursor.Y + insertLink][consoleSize.Width - 1] != SPACE )
						{
							// On the last row, stepping past the bottom makes cursorCheck() scroll
							// everything up one row; stepping back leaves the cursor on the same
							// text, now one row higher, so a row exists below it.
							if( cursor.Y == consoleSize.Height - 1 )
							{
								cursor.Y++;
								cursorCheck();
								cursor.Y--;
							}
							insertLink = 1;
							// Rows below the cursor row move one row lower, the bottom row is
							// dropped, and the freed row below the cursor is blanked to receive
							// the carried characters.
							for( int y=consoleSize.Height-1; y>cursor.Y+insertLink; y-- )
							{
								Array.Copy( text[y - 1], text[y], consoleSize.Width );
							}
							for( int x=0; x<consoleSize.Width; x++ )
							{
								text[cursor.Y + insertLink][x] = SPACE;
							}
						}
						// Bottom up, each linked row moves right by one and takes the last cell of
						// the row above as its first cell; this runs before the cursor row shifts,
						// so that carried cell is read before it is overwritten.
						for( int y=cursor.Y+insertLink; y>cursor.Y; y-- )
						{
							Array.Copy( text[y], 0, text[y], 1, consoleSize.Width - 1 );
							text[y][0] = text[y - 1][consoleSize.Width - 1];
						}
						// Opens a gap at the cursor; the last cell drops off here, having already
						// been carried down.
						Array.Copy( text[cursor.Y], cursor.X, text[cursor.Y], cursor.X + 1, consoleSize.Width - cursor.X - 1 );
					}
					// In overwrite mode the character simply replaces the cell under the cursor.
					text[cursor.Y][cursor.X] = e.KeyChar;
					cursor.X++;
					// Reaching the row end breaks the link, and cursorCheck() wraps the cursor to
					// the next row.
					if( cursor.X >= consoleSize.Width )
					{
						insertLink = 0;
					}
				}
			}
			cursorCheck();
			refreshFlag = true;

			return	result;
		}

		/// <summary>
		/// キーダウン
		/// </summary>
        public void	keyDown( KeyEventArgs e )
		{
			// Any key code below Space (Enter, Backspace, Tab, Escape and similar) or any arrow
			// key ends the insert-mode link, since the cursor leaves the typing run.
			if( e.KeyCode < Keys.Space || ( Keys.Left <= e.KeyCode && e.KeyCode <= Keys.Down ) )
			{
				insertLink = 0;
			}

			// キー処理
			if( e.KeyCode == Keys.Insert )
			{
				// Toggling also changes the cursor shape drawn by drawCursor().
				insertMode = !insertMode;
			}
			else if( e.KeyCode == Keys.Left )
			{
				// Arrow moves are not checked here: cursorCheck() wraps Left at column 0 to the
				// end of the previous row, clamps Up at row 0, and scrolls when Down leaves the
				// last row.
				cursor.X--;
			}
			else if( e.KeyCode == Keys.Right )
			{
				cursor.X++;
			}
			else if( e.KeyCode == Keys.Up )
			{
				cursor.Y--;
			}
			else if( e.KeyCode == Keys.Down )
			{
				cursor.Y++;
			}
			cursorCheck();

			refreshFlag = true;
		}

		/// <summary>
		/// カーソル移動チェック
		/// </summary>
		private void cursorCheck()
		{
			// Corrects only one step of overflow on each axis: X below 0 goes to the end of the
			// previous row, and X at or past the width goes to column 0 of the next row.
			if( cursor.X < 0 )
			{
				cursor.X = consoleSize.Width - 1;
				cursor.Y--;
			}
			else if( cursor.X >= consoleSize.Width )
			{
				cursor.X = 0;
				cursor.Y++;
			}
			// Vertical overflow is checked after wrapping, so a wrap at the bottom right corner
			// becomes a scroll.
			if( cursor.Y < 0 )
			{
				cursor.Y = 0;
			}
			else if( cursor.Y >= consoleSize.Height )
			{
				cursor.Y = consoleSize.Height - 1;
				// Moves row contents up in place, keeping the row arrays, and blanks the last row;
				// the top row's text is lost.
				for( int y=1; y<consoleSize.Height; y++ )
				{
					text[y].CopyTo( text[y - 1], 0 );
				}
				for( int x=0; x<consoleSize.Width; x++ )
				{
					text[consoleSize.Height - 1][x] = SPACE;
				}
			}
		}

		/// <summary>
		/// コンソールカーソルをセットする
		/// </summary>
		/// <param name="pos">コンソールカーソルのスクリーン座標</param>
		public void	setCursor( Point pos )
		{
			// Maps control pixels to cells by proportion of the control size; e.g. a 1280 px wide
			// control with 80 columns maps x = 640 to column 40.
			cursor.X = pos.X * consoleSize.Width / this.Width;
			cursor.Y = pos.Y * consoleSize.Height / this.Height;
			// Like the arrow keys, a move with the mouse ends the insert-mode link.
			insertLink = 0;
			drawCursor();

			refreshFlag = true;
		}

		/// <summary>
		/// コンソールカーソルのスクリーン座標を取得
		/// </summary>
		/// <param name="x">X座標（文字単位）</param>
		/// <param name="y">Y座標（文字単位）</param>
		private Point getCharPos( int x, int y )
		{
			// X uses the measured cell width rounded up; Y uses the font height, matching the rows
			// drawn by drawText().
			return new Point( (int)Math.Ceiling( x * fontSize.Width ), y * ConsoleFont.Height );
		}

		/// <summary>
		/// 文字数から座標の幅に変換
		/// </summary>
		/// <param name="w">幅（文字数）</param>
		private int getCharWidth( int w )
		{
            // Spreads ScreenSize.Width evenly over the columns; e.g. 640 px over 79 columns gives
            // 8.1 px, so one cell rounds to 8 px.
            return (int)Math.Round( w * (float)ScreenSize.Width / consoleSize.Width );
        }

		/// <summary>
		/// コンソールカーソルの描画
		/// </summary>
		private void drawCursor()
		{
			Point p = getCharPos( cursor.X, cursor.Y );
			// One pixel shorter than a row, so the inverted block stays inside its own row.
			Rectangle r = new Rectangle( p.X, p.Y, getCharWidth( 1 ), ConsoleFont.Height - 1 );
			if( insertMode )
			{
				// Insert mode keeps only the lowest fifth as an underline; e.g. height 21 gives
				// lowLine 16 and a 5 px strip.
				int	lowLine = ( r.Height * 4 / 5 );
				r.Y += lowLine;
				r.Height -= lowLine;
			}

			// Scan0 points at the top left pixel of the locked rectangle, and stride * height
			// bytes cover every locked row.
			int bytesPerPixel = Image.GetPixelFormatSize( textScreen.PixelFormat ) / 8;
			BitmapData bmpData = textScreen.LockBits( r, ImageLockMode.ReadWrite, textScreen.PixelFormat );
			IntPtr ptr = bmpData.Scan0;
			byte[] values = new byte[bmpData.Stride * r.Height];
			Marshal.Copy( ptr, values, 0, values.Length );

			for( int y=0; y<r.Height; y++ )
			{
				for( int x=0; x<r.Width; x++ )
				{
					int offset = ( y * bmpData.Stride ) + ( x * bytesPerPixel );
					// Inverts the first three bytes of each pixel (blue, green, red in memory
					// order for 32-bit formats) and leaves alpha alone, so white text on black
					// turns black on white.
					values[offset] = (byte)( 255 - values[offset] );
					values[offset+1] = (byte)( 255 - values[offset+1] );
					values[offset+2] = (byte)( 255 - values[offset+2] );
				}
			}

			// Copy the RGB values back to the bitmap
			Marshal.Copy( values, 0, ptr, values.Length );

			textScreen.UnlockBits( bmpData );
		}

		/// <summary>
		/// 文字列のプリント
		/// </summary>
		/// <param name="str">文字列</param>
		public void	print( string str )
		{
			// Writes in overwrite mode at the cursor and advances it, with cursorCheck() after
			// every character handling wrapping and scrolling.
			for( int i=0; i<str.Length; i++ )
			{
				char	chr = str[i];
				if( chr == '\n' )
				{
					cursor.X = 0;
					// '\r' is below SPACE and so is ignored; only '\n' starts a new row.
					cursor.Y++;
				}
				else if( chr == '\t' )
				{
					// Tab stops are every 8 columns: X = 3 becomes 8 and X = 8 becomes 16; a stop
					// past the last column wraps to the next row.
					cursor.X = ( cursor.X / 8 + 1 ) * 8;
				}
				else if( chr >= SPACE )
				{
					text[cursor.Y][cursor.X++] = str[i];
				}
				cursorCheck();
				refreshFlag = true;
			}
		}

        /// <summary>
        /// 画面を消去かつカーソルを（０，０）にする
        /// </summary>
        public void cls()
		{
			for( int i=0; i<consoleSize.Height; i++ )
			{
				// Rows are overwritten in place, so the row arrays stay the same objects.
				Array.Copy( lineSpace, text[i], consoleSize.Width );
			}
			cursor.X = 0;
			cursor.Y = 0;

			refreshFlag = true;
		}

        /// <summary>
        /// カーソル位置設定
        /// </summary>
        /// <param name="x">X座標</param>
        /// <param name="y">Y座標</param>
        public void locate( int x, int y )
		{
			// Unlike the arrow keys, out-of-range positions are clamped to the grid edge, with no
			// wrapping or scrolling.
			if( x < 0 )
			{
				x = 0;
			}
			else if( x >= consoleSize.Width )
			{
				x = consoleSize.Width - 1;
			}
			if( y < 0 )
			{
				y = 0;
			}
			else if( y >= consoleSize.Height )
			{
				y = consoleSize.Height - 1;
			}
			cursor.X = x;
			cursor.Y = y;

			refreshFlag = true;
		}

		/// <summary>
		/// グラフィック消去
		/// </summary>
		/// <param name="screen">No.</param>
		public void	gcls( int screen )
		{
			using( Graphics g = Graphics.FromImage( graphicScreen[screen] ) )
			{
				// Alpha 0 makes the layer fully transparent, so lower layers and the text show
				// through again.
				g.Clear( Color.FromArgb( 0, 0, 0, 0 ) );
			}

			refreshFlag = true;
        }

        /// <summary>
        /// 直線、長方形描画
        /// </summary>
        /// <param name="screen">No.</param>
        /// <param name="p1">座標１</param>
        /// <param name="p2">座標２</param>
        /// <param name="col">色</param>
        /// <param name="mode">モード</param>
        public void line(int screen, Point p1, Point p2, Color col, int mode, bool da=false )
        {
            using (Graphics g = Graphics.FromImage(graphicScreen[screen]))
            using (Pen pen = new Pen(col))
            using (SolidBrush brush = new SolidBrush(col))
            {
                if (da)
                {
                    // With da, SourceCopy writes col including its alpha instead of blending, so a
                    // transparent color erases pixels.
                    g.CompositingMode = CompositingMode.SourceCopy;
                }
                // Mode 0 draws a line, 1 a rectangle outline and 2 a filled rectangle, with width
                // and height taken as p2 minus p1; any other mode draws nothing but still sets the
                // refresh flag.
                switch (mode)
                {
                    case 0:
                        g.DrawLine(pen, p1, p2);
                        break;
                    case 1:
                        g.DrawRectangle(pen, p1.X, p1.Y, p2.X - p1.X, p2.Y - p1.Y);
                        break;
                    case 2:
                        g.FillRectangle(brush, p1.X, p1.Y, p2.X - p1.X, p2.Y - p1.Y);
                        break;
                    default:
                        break;
                }
            }

            refreshFlag = true;
        }

        /// <summary>
        /// 円弧描画
        /// </summary>
        /// <param name="screen">No.</param>
        /// <param name="rect">矩形領域</param>
        /// <param name="col">色</param>
        /// <param name="fill">塗りつぶし</param>
        /// <param name="start">開始角度</param>
        /// <param name="step">回転角度</param>
        public void circle( int screen, Rectangle rect, Color col, bool fill, int start = 0, int step = 0, bool da=false )
        {
            // With step 0 a full ellipse is drawn or filled; otherwise start and step are degrees
            // for DrawArc and FillPie, measured clockwise from the x axis.
            using (Graphics g = Graphics.FromImage(graphicScreen[screen]))
            using (Pen pen = new Pen(col))
            using (SolidBrush brush = new SolidBrush(col))
            {
                if (da)
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                }
                if (fill)
                {
                    // A sweep of 0 (the default) means a full ellipse rather than an empty arc.
                    if (step == 0)
                    {
                        g.FillEllipse(brush, rect);
                    }
                    else
                    {
                        g.FillPie(brush, rect, start, step);
                    }
                }
                else
                {
                    if (step == 0)
                    {
                        g.DrawEllipse(pen, rect);
                    }
                    else
                    {
                        g.DrawArc(pen, rect, start, step);
                    }
                }
            }

            refreshFlag = true;
        }

        /// <summary>
        /// ペイント（ペイントメソッド）
        /// </summary>
        /// <param name="screen">No.</param>
        /// <param name="p">座標</param>
        /// <param name="col">塗りつぶし色</param>
        public void paint( int screen, Point p, Color col, bool da=false )
        {
            // Flood fill: the 4-connected region whose pixels equal the seed color is repainted
            // with col using a ring queue of seed points. Each seed paints its horizontal run
            // leftward and then rightward, and queues one seed for each run of matching pixels
            // found above and below.
            Point[]	buffer = new Point[ScreenSize.Width * ScreenSize.Height * 2 + 2];
            int	x, y;
            int bufCount = 0;
            int	readIndex = 0;
            if ( p.X < 0 || p.X >= ScreenSize.Width
                || p.Y < 0 || p.Y >= ScreenSize.Height )
            {
                // A seed outside the screen does nothing.
                return;
            }
            var screenBuffer = graphicScreen[screen];
            Color orgCol = screenBuffer.GetPixel(p.X, p.Y);
            if ( orgCol == col )
            {
                // Without this check, painted pixels would still match orgCol and the fill would
                // never finish.
                return;
            }
            buffer[bufCount].X = p.X;
            buffer[bufCount++].Y = p.Y;

            while( bufCount != readIndex )
            {
                x = buffer[readIndex].X;
                y = buffer[readIndex].Y;
                bool	upSeek = true;
                bool	downSeek = true;
                // Whether the pixels above and below the seed itself are outside the region; this
                // decides whether the rightward scan may start a new seed run there.
                bool	upMemory = ( y > 0 && screenBuffer.GetPixel( x, y - 1 ) != orgCol );
                bool	downMemory = ( y < ScreenSize.Height - 1 && screenBuffer.GetPixel( x, y + 1 ) != orgCol );

                // 左方向
                while( x >= 0 && screenBuffer.GetPixel( x, y ) == orgCol )
				{
                    // A seed is queued only at the first matching pixel of each run above; a
                    // non-matching pixel re-arms upSeek so the next run gets its own seed. The
                    // same rule applies below.
                    if ( y > 0 && screenBuffer.GetPixel( x, y - 1 ) == orgCol )
                    {
                        if ( upSeek )
                        {
                            buffer[bufCount].X = x;
                            buffer[bufCount++].Y = y - 1;
                            // The queue is a ring; each painted pixel queues at most one seed
                            // above and one below, so the write index never catches up with the
                            // read index, and the loop ends when the read index catches up.
                            bufCount %= buffer.Length;
                            upSeek = false;
                        }
                    }
					else
					{
						upSeek = true;
					}
					if ( y < ScreenSize.Height - 1 && screenBuffer.GetPixel( x, y + 1 ) == orgCol )
					{
						if ( downSeek )
						{
							buffer[bufCount].X = x;
							buffer[bufCount++].Y = y + 1;
							bufCount %= buffer.Length;
							downSeek = false;
						}
					}
					else
					{
						downSeek = true;
					}
                    // Painting and stepping left happen together, so the next test looks at the
                    // pixel to the left.
                    screenBuffer.SetPixel( x--, y, col );
                }

                // 右方向
                x = buffer[readIndex++].X + 1;
				readIndex %= buffer.Length;
                // If the pixel above the seed matched, the leftward scan already queued that run,
                // so the rightward scan does not queue it again.
                upSeek = upMemory;
				downSeek = downMemory;
				while( x < ScreenSize.Width && screenBuffer.GetPixel( x, y ) == orgCol )
				{
					if ( y > 0 && screenBuffer.GetPixel( x, y - 1 ) == orgCol )
					{
						if ( upSeek )
						{
							buffer[bufCount].X = x;
							buffer[bufCount++].Y = y - 1;
							bufCount %= buffer.Length;
							upSeek = false;
						}
					}
					else
					{
						upSeek = true;
					}
					if ( y < ScreenSize.Height - 1 && screenBuffer.GetPixel( x, y + 1 ) == orgCol )
					{
						if ( downSeek )
						{
							buffer[bufCount].X = x;
							buffer[bufCount++].Y = y + 1;
							bufCount %= buffer.Length;
							downSeek = false;
						}
					}
					else
					{
						downSeek = true;
					}
                    screenBuffer.SetPixel( x++, y, col );
				}
           }

            refreshFlag = true;
        }

        /// <summary>
        /// 点描画
        /// </summary>
        /// <param name="screen">No.</param>
        /// <param name="p">描画座標</param>
        /// <param name="col">色</param>
        public void pset( int screen, Point p, Color col, bool da=false )
        {
            if (0 <= p.X && p.X < ScreenSize.Width
                && 0 <= p.Y && p.Y < ScreenSize.Height)
            {
                // Points outside the screen are ignored and do not set the refresh flag.
                graphicScreen[screen].SetPixel(p.X, p.Y, col);
                refreshFlag = true;
            }
        }

        /// <summary>
        /// 点の色取得
        /// </summary>
        /// <param name="screen">No.</param>
        /// <param name="p">取得座標</param>
        public Color point( int screen, Point p )
        {
            if ( p.X < 0 || p.Y < 0 || p.X >= ScreenSize.Width || p.Y >= ScreenSize.Height)
            {
                // Outside the screen this returns transparent black, the same value as a cleared
                // pixel.
                return Color.FromArgb( 0, 0, 0, 0 );
            }
            return graphicScreen[screen].GetPixel( p.X, p.Y );
        }

        /// <summary>
        /// 画像描画
        /// </summary>
        /// <param name="screen">No.</param>
        /// <param name="p">描画座標（左上）</param>
        /// <param name="bmp">画像</param>
        public void gput( int screen, Point p, Bitmap bmp, bool da=false )
        {
            using (Graphics g = Graphics.FromImage(graphicScreen[screen]))
            {
                if (da)
                {
                    // Without da, bmp is alpha-blended over the layer; with SourceCopy its pixels,
                    // including transparent ones, replace the layer's.
                    g.CompositingMode = CompositingMode.SourceCopy;
                }
                g.SmoothingMode = SmoothingMode.None;
                g.DrawImage(bmp, p);
            }

            refreshFlag = true;
        }

        /// <summary>
        /// 四角形描画
        /// </summary>
        /// <param name="screen">No.</param>
        /// <param name="rect">矩形</param>
        /// <param name="col">色</param>
        public void drawRectangle( int screen, Rectangle rect, Color col )
        {
            // A rectangle lying entirely outside the screen is skipped, since LockBits would need
            // an empty or out-of-bounds area.
            if( rect.Right <= 0 || rect.Left >= ScreenSize.Width
                || rect.Bottom <= 0 || rect.Top >= ScreenSize.Height )
            {
                // 対象外
                return;
            }

            // クリップ処理
            if( rect.Left < 0 )
            {
                // Clipping at the left keeps the right edge fixed; e.g. X = -10 with Width 30
                // becomes X = 0 with Width 20.
                rect.Width += rect.X;
                rect.X = 0;
            }
            if( rect.Right > ScreenSize.Width )
            {
                rect.Width -= rect.Right - ScreenSize.Width;
            }
            if( rect.Top < 0 )
            {
                rect.Height += rect.Y;
                rect.Y = 0;
            }
            if( rect.Bottom > ScreenSize.Height )
            {
                rect.Height -= rect.Bottom - ScreenSize.Height;
            }

			// 描画
			BitmapData bmpData = graphicScreen[screen].LockBits( rect, ImageLockMode.ReadWrite, graphicScreen[screen].PixelFormat );
			IntPtr ptr = bmpData.Scan0;
			byte[] values = new byte[bmpData.Stride * rect.Height];
			Marshal.Copy( ptr, values, 0, values.Length );

			for( int y=0; y<rect.Height; y++ )
			{
                int index = y * bmpData.Stride;
                for( int x=0; x<rect.Width; x++ )
				{
					// Bytes are written blue, green, red, alpha, which is the memory layout of the
					// 32bpp ARGB layers; col's alpha is stored as is, with no blending.
					values[index++] = col.B;
					values[index++] = col.G;
					values[index++] = col.R;
					values[index++] = col.A;
				}
			}

			// Copy the RGB values back to the bitmap
			Marshal.Copy( values, 0, ptr, values.Length );

			graphicScreen[screen].UnlockBits( bmpData );

			refreshFlag = true;
		}

		/// <summary>
		/// 画像取得
		/// </summary>
		/// <param name="screen">No.</param>
		/// <param name="p">取得座標（左上）</param>
		/// <param name="s">取得サイズ</param>
		public Bitmap	gget( int screen, Point p, Size s )
		{
			// The caller owns the returned bitmap; any part of the region outside the layer stays
			// transparent.
			Bitmap	bmp = new Bitmap( s.Width, s.Height, graphicScreen[screen].PixelFormat );
			Graphics	g = Graphics.FromImage( bmp );
			// Copies the region starting at p, of size s, to the new bitmap's origin at one-to-one
			// pixel scale.
			g.DrawImage( graphicScreen[screen],
							new Rectangle( new Point( 0, 0 ), s ),
							new Rectangle( p, s ),
							GraphicsUnit.Pixel );
			g.Dispose();
			return	bmp;
		}

		/// <summary>
		/// 画像ファイルの保存
		/// </summary>
		/// <param name="fname">ファイル名</param>
		/// <param name="bmp">Bitmapオブジェクトへのハンドル</param>
		public bool	gsave( string fname, Bitmap bmp )
		{
			// The extension is compared without regard to case; ".png" and ".jpg" pick their
			// formats, and anything else, ".jpeg" or no extension included, is saved as BMP.
			string	ext = Path.GetExtension( fname ).ToLower();
			ImageFormat	imgFmt;
			if( ext == ".png" )
			{
				imgFmt = ImageFormat.Png;
			}
			else if( ext == ".jpg" )
            {
                imgFmt = ImageFormat.Jpeg;
			}
			else
            {
                imgFmt = ImageFormat.Bmp;
            }
            try
            {
                bmp.Save( fname, imgFmt );
            }
            catch( Exception )
            {
                // Any exception from Save is reported only as false.
                return false;
            }
            return true;
        }

        /// <summary>
        /// スクロール（ロール）
        /// </summary>
        /// <param name="screen">No.</param>
        /// <param name="x">X移動量</param>
        /// <param name="y">Y移動量</param>
        public void roll( int screen, int x, int y )
        {
            using (Graphics g = Graphics.FromImage(graphicScreen[screen]))
            {
                // Positive x or y moves the content left or up by that amount, and negative values
                // move it right or down; e.g. x = 10 moves columns 10 to 639 to 0 to 629.
                int width = ScreenSize.Width - Math.Abs(x);
                int height = ScreenSize.Height - Math.Abs(y);
                Rectangle srcRect, dstRect;
                if (x >= 0)
                {
                    if (y >= 0)
                    {
                        dstRect = new Rectangle(0, 0, width, height);
                        srcRect = new Rectangle(x, y, width, height);
                    }
                    else
                    {
                        dstRect = new Rectangle(0, -y, width, height);
                        srcRect = new Rectangle(x, 0, width, height);
                    }
                }
                else
                {
                    if (y >= 0)
                    {
                        dstRect = new Rectangle(-x, 0, width, height);
                        srcRect = new Rectangle(0, y, width, height);
                    }
                    else
                    {
                        dstRect = new Rectangle(-x, -y, width, height);
                        srcRect = new Rectangle(0, 0, width, height);
                    }
                }

                // Copying through a new transparent bitmap avoids reading and writing the same
                // bitmap, and leaves the vacated strip transparent.
                var backGround = new Bitmap(ScreenSize.Width, ScreenSize.Height, PixelFormat.Format32bppArgb);
                using (Graphics gg = Graphics.FromImage(backGround))
                {
                    gg.CompositingMode = CompositingMode.SourceCopy;
                    gg.SmoothingMode = SmoothingMode.None;
                    gg.DrawImage(graphicScreen[screen], dstRect, srcRect, GraphicsUnit.Pixel);
                }
                g.CompositingMode = CompositingMode.SourceCopy;
                g.SmoothingMode = SmoothingMode.None;
                // SourceCopy replaces the whole layer, including the transparent strip, instead of
                // blending over the old content.
                g.DrawImage(backGround, new Point(0, 0));
                backGround.Dispose();
            }

            refreshFlag = true;
        }

        /// <summary>
        /// コンソールサイズ採取
        /// </summary>
        public Size getConsoleSize()
        {
            return consoleSize;
        }

        /// <summary>
        /// スクリーンサイズ採取
        /// </summary>
        public Size	getScreenSize()
        {
            return ScreenSize;
        }

        /// <summary>
        /// スクリーン数採取
        /// </summary>
        public int getScreenNum()
        {
            return GraphicScreenNum;
        }

        /// <summary>
        /// 入力モード採取
        /// </summary>
        public bool getInsertMode()
        {
            return insertMode;
        }

        /// <summary>
        /// カーソル位置採取
        /// </summary>
        public Point getCursor()
        {
            // Point is a struct, so callers get a copy and cannot move the cursor through it.
            return cursor;
        }

		/// <summary>
		/// リソースを使用しているすべてのアクティブなリソースをクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージリソースを破棄する場合は true を指定します。必要のない場合は false を指定します。</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region コンポーネント デザイナーで生成されたコード

		/// <summary>
		/// デザイナー サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディターで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
			this.SuspendLayout();
			// 
			// BasicConsole
			// 
			((System.ComponentModel.ISupportInitialize)(this)).EndInit();
			this.ResumeLayout(false);

		}

        #endregion

    }
}
