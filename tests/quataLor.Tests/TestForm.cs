using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace quataLor.Tests
{
    /// <summary>
    /// The program's own window, shown on the test display, with keys raised through the same
    /// events that the keyboard raises.
    /// </summary>
    class TestForm : MainForm
    {
        public TestForm()
        {
            Show();
            PumpUntil(() => Screen().Contains("Ready"));
        }

        public void Type(string text)
        {
            foreach (var c in text)
            {
                OnKeyPress(new KeyPressEventArgs(c));
            }
        }

        public void EnterLine(string line)
        {
            Type(line + "\r");
        }

        public void Down(Keys key)
        {
            OnKeyDown(new KeyEventArgs(key));
        }

        public void Up(Keys key)
        {
            OnKeyUp(new KeyEventArgs(key));
        }

        public void Mouse(string name, MouseButtons button, int x, int y)
        {
            typeof(Control).GetMethod("On" + name, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Console, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
        }

        /// <summary>
        /// Types text once the condition holds, or after five seconds, from inside whatever
        /// message loop runs then (INPUT waits in a loop of its own).
        /// </summary>
        public void TypeWhen(Func<bool> ready, string text)
        {
            var timer = new Timer { Interval = 10 };
            var watch = Stopwatch.StartNew();
            timer.Tick += (s, e) =>
            {
                if (ready() || watch.ElapsedMilliseconds > 5000)
                {
                    timer.Stop();
                    Type(text);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// The console's text, one line a row, blanks trimmed at the end.
        /// </summary>
        public string Screen()
        {
            return ConsoleText(Console);
        }

        public static string ConsoleText(BasicConsole console)
        {
            var text = (char[][])typeof(BasicConsole).GetField("text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(console);
            return string.Join("\n", text.Select(row => new string(row).TrimEnd()));
        }

        public bool PumpUntil(Func<bool> done, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Application.DoEvents();
                System.Threading.Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>
        /// Enters a line and waits until the console has shown Ready after it.
        /// </summary>
        public string Run(string line)
        {
            int before = Count(Screen(), "Ready");
            EnterLine(line);
            PumpUntil(() => Count(Screen(), "Ready") > before);
            return Screen();
        }

        static int Count(string text, string word)
        {
            return (text.Length - text.Replace(word, "").Length) / word.Length;
        }
    }
}
