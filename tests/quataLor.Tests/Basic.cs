using System.Collections.Generic;
using System.Text;
using tsBasic;

namespace quataLor.Tests
{
    /// <summary>
    /// The interpreter with its print, input and pattern hooks captured, the way a host supplies
    /// them.
    /// </summary>
    class Basic : tsBasicCore
    {
        public readonly StringBuilder Output = new StringBuilder();
        public readonly Queue<string> Inputs = new Queue<string>();

        public override void print(string str)
        {
            Output.Append(str);
        }

        public override void cls()
        {
        }

        public override string input()
        {
            return Inputs.Dequeue();
        }

        public int[,,] Pattern;

        public override object createPattern(int w, int h, int dim, int td, int[,,] data)
        {
            Pattern = data;
            return data;
        }

        /// <summary>
        /// Enters each line as typed and steps until the interpreter is back in edit mode.
        /// </summary>
        public string Run(params string[] lines)
        {
            Output.Clear();
            foreach (var line in lines)
            {
                analysis(line);
                for (int i = 0; i < 10000 && getState() != STATE_MODE.EDIT; i++)
                {
                    stepExecution();
                }
            }
            return Output.ToString();
        }
    }
}
