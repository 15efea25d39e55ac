/*
 * Runs the BASIC interpreter inside a window whose client area is one console control, and sends
 * keyboard and mouse input to either the running program or the line editor. A 1 ms timer steps
 * the interpreter, while INPUT waits keep the window alive through basicRefresh. The stepping flag
 * and inputStart link those two paths: the tick must not re-enter while an INPUT wait pumps
 * messages, and the prompt's end column is recorded so that only the typed answer reaches
 * inputString. isRunning decides where each key goes, and touchInfo keeps the mouse state for
 * TOUCH.INFO.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using tsBasic;

namespace quataLor
{
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// タッチ（マウス）情報。type は 0:離している 1:押した 2:押したまま移動中
		/// </summary>
		internal class TOUCH_INFO
		{
			internal int	type;
			internal Point	point;
			internal Point	start;
		}

		internal BasicConsole	Console;
		/// <summary>
		/// Updated by the three mouse handlers and read while a program runs; after MouseUp, point
		/// keeps the release position and start keeps the press position.
		/// </summary>
		internal TOUCH_INFO		touchInfo = new TOUCH_INFO();

		private tsBasic		basic;
		/// <summary>
		/// True only while stepExecution runs, which includes every INPUT wait, because
		/// basicRefresh pumps messages from inside it.
		/// </summary>
		private bool		stepping = false;
		/// <summary>
		/// Null until the first basicRefresh of an INPUT wait, then the cursor cell just after the
		/// prompt; it is reset once the answer is handed over.
		/// </summary>
		private Point?		inputStart = null;
		private Timer		timer;
		private IContainer	components;

		public MainForm()
		{
			InitializeComponent();

			// コンソールの大きさにウィンドウを合わせる
			Console.Size = Console.ScreenSize;
			ClientSize = Console.Size;
			Console.initialize();

			basic = new tsBasic( this );
			basic.inkeyString = "";
			basic.initialize();
			timer.Start();
		}

		/// <summary>
		/// INPUT 待ちの間、ウィンドウのメッセージを処理してコンソールを再描画する
		/// </summary>
		public void	basicRefresh()
		{
			if( inputStart == null )
			{
				// プロンプトの後ろから入力が始まる
				inputStart = Console.getCursor();
			}
			// Dispatching messages here lets key events reach MainForm_KeyPress during INPUT, and
			// it can also fire timer_Tick, which the stepping flag ignores.
			Application.DoEvents();
			Console.refresh();
			System.Threading.Thread.Sleep( 1 );
		}

		/// <summary>
		/// プログラムの実行中か
		/// </summary>
		private bool isRunning()
		{
			// A program that waits in INPUT counts as not running, so its keys go to the editor
			// and not to INKEY$.
			return basic.getState() != tsBasicCore.STATE_MODE.EDIT && !basic.inputFlag;
		}

		/// <summary>
		/// インタプリタの実行
		/// </summary>
		private void timer_Tick( object sender, EventArgs e )
		{
			// INPUT 待ちの間は stepExecution の中にいるので、再入しない
			if( stepping )
			{
				return;
			}
			stepping = true;
			basic.stepExecution( 1000 );
			stepping = false;
			// Refreshes after every batch, so output from up to one batch of steps appears
			// together.
			Console.refresh( basic.getState() == tsBasicCore.STATE_MODE.EDIT );
		}

		/// <summary>
		/// キーダウン
		/// </summary>
		private void MainForm_KeyDown( object sender, KeyEventArgs e )
		{
			if( isRunning() )
			{
				if( e.KeyCode == Keys.Escape )
				{
					basic.keyBreak();
				}
				// While running, every other KeyDown is dropped, so cursor and edit keys cannot
				// change the screen under the program.
				return;
			}
			Console.keyDown( e );
		}

		/// <summary>
		/// キー入力
		/// </summary>
		private void MainForm_KeyPress( object sender, KeyPressEventArgs e )
		{
			if( isRunning() )
			{
				// Holds only the last character typed; MainForm_KeyUp clears it, so INKEY$ sees a
				// key only while it is held.
				basic.inkeyString = e.KeyChar.ToString();
				return;
			}
			// The row is read before keyPress, so it is the row the line was typed on even if the
			// key moves the cursor.
			int		row = Console.getCursor().Y;
			string	line = Console.keyPress( e );
			if( line == null )
			{
				return;
			}
			if( basic.inputFlag )
			{
				// プロンプトの後ろに入力された文字だけを渡す
				Point	start = inputStart.Value;
				// Example: the prompt "NAME" leaves inputStart at X=4, and Enter on that row gives
				// "NAMEBOB", so "BOB" is passed on; a line entered on another row is passed whole,
				// and Math.Min keeps Substring in range when the line is shorter than the prompt.
				basic.inputString = ( row == start.Y ) ? line.Substring( Math.Min( start.X, line.Length ) ) : line;
				inputStart = null;
				// Clearing the flag ends the wait loop that keeps calling basicRefresh.
				basic.inputFlag = false;
			}
			else
			{
				// A completed line outside INPUT goes to the interpreter like any typed statement.
				basic.analysis( line );
			}
		}

		/// <summary>
		/// キーアップ
		/// </summary>
		private void MainForm_KeyUp( object sender, KeyEventArgs e )
		{
			basic.inkeyString = "";
		}

		/// <summary>
		/// マウスダウン
		/// </summary>
		private void Console_MouseDown( object sender, MouseEventArgs e )
		{
			if( basic.getState() == tsBasicCore.STATE_MODE.EDIT )
			{
				// Clicks move the edit cursor only in edit mode, but they are always recorded as
				// touches.
				Console.setCursor( e.Location );
			}
			touchInfo.type = 1;
			touchInfo.point = e.Location;
			touchInfo.start = e.Location;
		}

		/// <summary>
		/// マウス移動
		/// </summary>
		private void Console_MouseMove( object sender, MouseEventArgs e )
		{
			// Moves without a pressed button are ignored, so type 2 means dragging.
			if( touchInfo.type != 0 )
			{
				touchInfo.type = 2;
				touchInfo.point = e.Location;
			}
		}

		/// <summary>
		/// マウスアップ
		/// </summary>
		private void Console_MouseUp( object sender, MouseEventArgs e )
		{
			touchInfo.type = 0;
			touchInfo.point = e.Location;
		}

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースを破棄する場合は true を指定します。</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナーで生成されたコード

		/// <summary>
		/// デザイナー サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディターで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.Console = new quataLor.BasicConsole();
			this.timer = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.Console)).BeginInit();
			this.SuspendLayout();
			// 
			// Console
			// 
			this.Console.Location = new System.Drawing.Point(0, 0);
			this.Console.Name = "Console";
			this.Console.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Console_MouseDown);
			this.Console.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Console_MouseMove);
			this.Console.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Console_MouseUp);
			// 
			// timer
			// 
			this.timer.Interval = 1;
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// MainForm
			// 
			this.Controls.Add(this.Console);
			this.KeyPreview = true;
			this.Name = "MainForm";
			this.Text = "quataLor";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
			this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.MainForm_KeyPress);
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyUp);
			((System.ComponentModel.ISupportInitialize)(this.Console)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
