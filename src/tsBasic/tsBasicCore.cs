/*
 * Runs a line-numbered BASIC. analysis either stores a numbered line in machineState.code, kept
 * sorted by line number, or tokenizes an unnumbered line as a direct command; convertInternalCode
 * produces the byte image in both cases. stepExecution runs a bounded number of statements per
 * call: it loads the current line's bytes into excutionCode, handles assignments through
 * setVariable and sends keyword bytes through funcTable to the st_ handlers. Handlers read their
 * operands by moving machineState.wordPtr over the bytes with skipBlank, getParams and the expr
 * family, a recursive-descent evaluator running from AND/OR/XOR/MOD down to single values. FOR and
 * GOSUB share one fixed stack of return points, READ keeps its own cursor over DATA, and LIST,
 * FILES and the waits are spread over later steps through delayCommand. errorPrint reports a
 * failure and drops the machine back to EDIT, which ends a run at the next step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace tsBasic
{
    partial class tsBasicCore : tsBasicInstruction
    {
        /// <summary>
        /// Printed in the start-up banner by initialize, after the product name and version that
        /// getVersion supplies.
        /// </summary>
        public readonly string CORE_VERSION = "0.8x";

        /// <summary>
        /// Messages handed to errorPrint, which appends the running line number and a newline. They
        /// are protected, non-readonly fields, so derived code can change the wording without
        /// touching the handlers that print them.
        /// </summary>
        protected string ERRSTR_SYNTAX_ERROR = "Syntax Error";
        protected string ERRSTR_DIVIDE_BY_ZERO = "Divide By 0";
        protected string ERRSTR_VARIABLE_OVER = "Variable Over";
        protected string ERRSTR_FAILURE_FILES = "Failure Files";
        protected string ERRSTR_UNDEFINED_LINE_NUMBER = "Undefined line number";
        protected string ERRSTR_UNDEFINED_LABEL = "Undefined label";
        protected string ERRSTR_FAILED_TO_LOAD = "Failed to Load";
        protected string ERRSTR_FAILED_TO_KILL = "Failed to Kill";
        protected string ERRSTR_FILENAME_IS_SPECIFIED = "FileName is Specified";
        protected string ERRSTR_RETURN_WITHOUT_GOSUB = "Return without GOSUB";
        protected string ERRSTR_FAILED_TO_SAVE = "Failed to Save";
        protected string ERRSTR_STACK_OVERFLOW = "Stack Overflow";
        protected string ERRSTR_NEXT_WITHOUT_FOR = "Next without FOR";
        protected string ERRSTR_MISSING_OPERAND = "Missing operand";
        protected string ERRSTR_MISSING_PARAMETER = "Missing parameter";
        protected string ERRSTR_OUT_OF_RANGE = "Out of range";
        protected string ERRSTR_ILLEGAL_FUNCTION_CALL = "Illegal function call";
        protected string ERRSTR_OUT_OF_DATA = "Out of data";
        protected string ERRSTR_DIRECTORY_DOSE_NOT_EXIST = "Directory does not exist";
        protected string ERRSTR_COULD_NOT_CREATE_DIRECTORY = "Could not create directory";

        /// <summary>
        /// These two carry their own newline. READY goes straight to print, while keyBreak passes
        /// BREAK to errorPrint, which appends a second newline.
        /// </summary>
        protected const string ERRSTR_READY = "Ready\n";
        protected const string ERRSTR_BREAK = "Break!\n";

        /// <summary>
        /// A word's index in this array is the byte the tokenizer stores after an ENVIRONMENT token
        /// and the selector calcValue switches on, so the order is fixed: 0 console width, 1
        /// console height, 2 screen width, 3 screen height, 4 graphic screen. Lookups upper-case
        /// the word first, so source text may use any case. Adding a word means adding a matching
        /// case in calcValue at the same index.
        /// </summary>
        protected string[] EnvironmentWord = new string[] { "CONSOLE.WIDTH", "CONSOLE.HEIGHT", "SCREEN.WIDTH", "SCREEN.HEIGHT", "GRAPHIC.SCREEN" };
        /// <summary>
        /// Same scheme for ENVIRONMENT_ARRAY tokens. Index 0 is evaluated in calcValue as a
        /// two-argument call to touchPoint.
        /// </summary>
        protected string[] EnvironmentArrayWord = new string[] { "TOUCH.INFO" };

        /// <summary>
        /// Value type of a variable, fixed when the tokenizer first meets its name: a trailing '%'
        /// gives INT, '$' STR, '@' EXP and anything else FLOAT. EXP variables hold object values
        /// produced by GLOAD, GGET, FOPEN or SLOAD.
        /// </summary>
        internal enum DEF_TYPE
        {
            INT, FLOAT, STR, EXP
        }

        /// <summary>
        /// One stored program line: its number and its token bytes. In RUN mode excutionCode is
        /// assigned this same List object rather than a copy, so changes made through one are seen
        /// through the other, as RENUM's in-place patching relies on.
        /// </summary>
        internal class CODE
        {
            internal ushort line;
            internal List<byte> code = new List<byte>();
        }

        /// <summary>
        /// Scalar variable slot. Tokens refer to it by its position in machineState.variable,
        /// stored as one byte after the VARIABLE token. val stays null until the first assignment;
        /// getVariableExp then supplies 0, 0.0 or an empty string according to type.
        /// </summary>
        internal class VARIABLE
        {
            internal string name;
            internal object val;
            internal DEF_TYPE type;

            public VARIABLE(string name, DEF_TYPE type)
            {
                this.name = name;
                this.type = type;
            }
        }

        /// <summary>
        /// Array slot, addressed by its position in machineState.variableArray. val is
        /// three-dimensional, with the BASIC indices reversed: the first index selects the last
        /// dimension. dim is the number of indices DIM declared (1 to 3). It stays 0 before DIM, so
        /// every indexed access before DIM fails the index-count checks.
        /// </summary>
        internal class VARIABLE_ARRAY
        {
            internal string name;
            internal object[,,] val;
            internal DEF_TYPE type;
            internal int dim;

            public VARIABLE_ARRAY(string name, DEF_TYPE type)
            {
                this.name = name;
                this.type = type;
            }
        }

        /// <summary>
        /// Records why an entry was pushed, so NEXT and RETURN can check they are unwinding the
        /// right kind of entry.
        /// </summary>
        internal enum STACK_TYPE
        {
            FOR, GOSUB
        }

        /// <summary>
        /// One entry of the shared FOR/GOSUB stack. linePtr and wordPtr are where execution
        /// resumes: just after the operand for GOSUB, just after the FOR statement for FOR. For FOR
        /// entries, variablePtr, toPtr and stepPtr are byte offsets within the FOR line of the loop
        /// variable token, the limit expression and the STEP expression, so NEXT can evaluate them
        /// again on every pass. stepPtr -1 means no STEP was given.
        /// </summary>
        internal class STACK
        {
            internal STACK_TYPE type;
            internal int linePtr;
            internal int wordPtr;
            internal int variablePtr;
            internal int toPtr;
            internal int stepPtr;

            /// <summary>
            /// GOSUB callers pass only the resume position. st_for builds the entry with defaults
            /// and fills in the offsets afterwards.
            /// </summary>
            internal STACK(STACK_TYPE type, int linePtr = 0, int wordPtr = 0, byte variablePtr = 0, int to = 0, int step = -1)
            {
                this.type = type;
                this.linePtr = linePtr;
                this.wordPtr = wordPtr;
                this.variablePtr = variablePtr;
                this.toPtr = to;
                this.stepPtr = step;
            }
        }

        /// <summary>
        /// EDIT: stepExecution returns at once. RUN: statements come from machineState.code at
        /// linePtr. DIRECT: statements come from the tokenized command in excutionCode until it is
        /// used up.
        /// </summary>
        public enum STATE_MODE
        {
            EDIT, RUN, DIRECT
        }

        /// <summary>
        /// All interpreter state in one object. wordPtr is a byte offset into excutionCode, and
        /// linePtr is an index into code, not a line number. stackPtr is the count of used stack
        /// entries. readLine and readPtr form the DATA cursor, kept apart from the execution
        /// position so READ can interleave with normal execution.
        /// </summary>
        internal class MACHINE_STATE
        {
            internal STATE_MODE stateMode;
            internal int wordPtr;
            internal int linePtr;
            internal int stackPtr;
            internal int readLine;
            internal int readPtr;
            /// <summary>
            /// Kept sorted by ascending line number by analysis. lineToIndex, RENUM and sequential
            /// execution all depend on that order.
            /// </summary>
            internal List<CODE> code = new List<CODE>();
            /// <summary>
            /// The byte list currently being executed or parsed. read() and NEXT switch it to other
            /// lines, so code that parses afterwards saves and restores it, and stepExecution
            /// reloads it on every RUN step.
            /// </summary>
            internal List<byte> excutionCode = new List<byte>();
            /// <summary>
            /// Fixed at STACK_SIZE entries. push refuses more rather than growing the array.
            /// </summary>
            internal STACK[] stack = new STACK[STACK_SIZE];
            /// <summary>
            /// Filled by the tokenizer, not at run time. Each table is capped at STACK_SIZE
            /// entries, so an index fits the single byte that follows a variable token.
            /// </summary>
            internal List<VARIABLE> variable = new List<VARIABLE>();
            internal List<VARIABLE_ARRAY> variableArray = new List<VARIABLE_ARRAY>();
            /// <summary>
            /// Relative to localPath(), either ending in '/' or empty for the root. CHDIR, MKDIR
            /// and FILES put it between the root and the given name.
            /// </summary>
            internal string currentDirectory = "";
        }

        /// <summary>
        /// A pending RENUM rewrite. line is the index of the line holding a jump, ptr the byte
        /// offset of its 4-byte number, and index the index of the line it targets, so the new
        /// number can be read once renumbering is done.
        /// </summary>
        private struct RENUM_BUFFER
        {
            internal int line;
            internal int ptr;
            internal int index;
        }

        protected MACHINE_STATE machineState = new MACHINE_STATE();
        /// <summary>
        /// Tick count at which the previous SWAIT started; the next SWAIT measures its period from
        /// here.
        /// </summary>
        private uint waitBase = 0;
        public const int TOUCH_POINTS = 5;
        private const int COMMAND_OFFSET = 80;
        /// <summary>
        /// Besides the stack depth, this also caps the number of scalar variables and of array
        /// variables, keeping each index within the one byte a token stores.
        /// </summary>
        private const int STACK_SIZE = 256;
        /// <summary>
        /// RANDOMIZE replaces this with a seeded generator, and RND draws from it.
        /// </summary>
        private Random rand = new Random();

        /// <summary>
        /// Work that stepExecution does before running statements, one piece per call. LIST prints
        /// one line per call, with ptr and end as line indices. FILES prints one entry per call,
        /// with end choosing files[0] or files[1] and ptr the entry. WAIT keeps in wait the tick
        /// count to reach. flag marks that such work is pending.
        /// </summary>
        private struct DELAY_COMMAND
        {
            internal bool flag;
            internal KEYWORD command;
            internal int ptr;
            internal int end;
            internal string[][] files;
            internal string path;
            internal uint wait;
        }
        private DELAY_COMMAND delayCommand;

        /// <summary>
        /// Signature shared by the statement handlers stored in funcTable.
        /// </summary>
        private delegate void func();

        /// <summary>
        /// Returns fullPath relative to basePath in URI form with '/' separators, adding a trailing
        /// '/' so currentDirectory can be joined directly to a following name. An empty result
        /// stays empty rather than becoming '/'.
        /// </summary>
        private string GetRelativePath(string basePath, string fullPath)
        {
            var baseUri = new Uri(basePath);
            var fullUri = new Uri(fullPath);
            var path = baseUri.MakeRelativeUri(fullUri).ToString();
            if (path != null && path.Length > 0 && path[path.Length - 1] != '/')
            {
                path += "/";
            }
            return path;
        }

        /// <summary>
        /// CHDIR name moves into a directory below the current one, checked on disk before it is
        /// stored. CHDIR alone returns to the root. Example: with currentDirectory empty, CHDIR
        /// "games" stores "games/"; a later CHDIR "maps" checks localPath() + "games/maps" and
        /// stores "games/maps/". A non-string argument gives Missing parameter.
        /// </summary>
        private void st_chdir()
        {
            if (skipBlank())
            {
                var parameters = getParams();
                if (parameters.Length != 0 && (parameters[0] is string))
                {
                    // The candidate is built from the root, the current directory and the
                    // argument. The stored form is recomputed relative to the root, not simply
                    // appended.
                    var newpath = localPath() + machineState.currentDirectory + parameters[0]?.ToString();
                    if (System.IO.Directory.Exists(newpath))
                    {
                        machineState.currentDirectory = GetRelativePath(localPath(), newpath);
                    }
                    else
                    {
                        errorPrint(ERRSTR_DIRECTORY_DOSE_NOT_EXIST);
                    }
                }
                else
                {
                    errorPrint(ERRSTR_MISSING_PARAMETER);
                }
            }
            else
            {
                machineState.currentDirectory = "";
            }
        }

        private void st_cls()
        {
            cls();
        }

        private void st_defint()
        {
            defCheck();
        }

        private void st_defsng()
        {
            defCheck();
        }

        private void st_defstr()
        {
            defCheck();
        }

        /// <summary>
        /// Parses a letter list such as "A-C,X" into a 26-entry flag table indexed from 'a'; that
        /// example sets a, b, c and x. Case is folded first, ranges may run either way, so "C-A"
        /// equals "A-C", and commas are passed over. Any other character, a dash at either end, or
        /// a dash beside a non-letter returns null. A missing or non-string argument also returns
        /// null.
        /// </summary>
        private bool[] defCheck()
        {
            if (skipBlank())
            {
                var parameters = getParams();
                if (parameters.Length != 0 && parameters[0] is string)
                {
                    var str = (parameters[0] as string).ToLower();
                    bool[] def = new bool[26];
                    for (int i = 0; i < str.Length; i++)
                    {
                        if ('a' <= str[i] && str[i] <= 'z')
                        {
                            def[str[i] - 'a'] = true;
                        }
                        else if (str[i] == ',')
                        {
                        }
                        else if (str[i] == '-')
                        {
                            if (0 < i && i < (str.Length - 1))
                            {
                                char from = str[i - 1];
                                char to = str[i + 1];

                                if ('a' <= from && from <= 'z' && 'a' <= to && to <= 'z')
                                {
                                    if (from <= to)
                                    {
                                        for (int n = from - 'a'; n <= (to - 'a'); n++)
                                        {
                                            def[n] = true;
                                        }
                                    }
                                    else
                                    {
                                        for (int n = to - 'a'; n <= (from - 'a'); n++)
                                        {
                                            def[n] = true;
                                        }
                                    }
                                    // Skips the range's closing letter, which the loop above has
                                    // already set.
                                    i++;
                                }
                                else
                                {
                                    return null;
                                }
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                    return def;
                }
            }
            return null;
        }

        /// <summary>
        /// DIM name(size[,size[,size]])[, ...] creates arrays whose sizes include the upper bound,
        /// stored in reversed order. Example: DIM A(2,3) sets dim to 2 and val to object[1,4,3], so
        /// A(i,j) lives at val[0,j,i]. A negative size stops with Missing parameter, and a string
        /// argument leaves that size at 0, giving one element. Running DIM again on a name replaces
        /// its array and drops the contents.
        /// </summary>
        private void st_dim()
        {
            bool result = false;
            machineState.wordPtr++;
            while (skipBlank())
            {
                // Only array names are dimensioned. The byte after the token is the array's
                // position in the table.
                if (machineState.excutionCode[machineState.wordPtr++] == (int)KEYWORD.VARIABLE_ARRAY)
                {
                    var no = machineState.excutionCode[machineState.wordPtr++];
                    if (skipBlank() && (machineState.excutionCode[machineState.wordPtr] == '('))
                    {
                        // The int flag truncates fractional sizes; at most three sizes are
                        // accepted.
                        var parameters = getParamsBrackets(true);
                        if (parameters != null && parameters.Length <= 3)
                        {
                            int[] length = new int[3];

                            for (int i = 0; i < parameters.Length; i++)
                            {
                                if (parameters[i] is int)
                                {
                                    length[i] = (int)parameters[i];
                                    if (length[i] < 0)
                                    {
                                        errorPrint(ERRSTR_MISSING_PARAMETER);
                                        return;
                                    }
                                }
                            }
                            // Dimensions are filled last index first. Dimensions not named get
                            // length 1, so the fixed three-index storage still works for one or
                            // two indices.
                            machineState.variableArray[no].dim = parameters.Length;
                            switch (parameters.Length)
                            {
                                case 1:
                                    machineState.variableArray[no].val = new object[1, 1, length[0] + 1];
                                    break;
                                case 2:
                                    machineState.variableArray[no].val = new object[1, length[1] + 1, length[0] + 1];
                                    break;
                                case 3:
                                    machineState.variableArray[no].val = new object[length[2] + 1, length[1] + 1, length[0] + 1];
                                    break;
                            }
                            result = true;
                        }
                        else
                        {
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return;
                        }
                    }
                }
                // The list ends at the end of the statement or at any byte other than a comma.
                if (!skipBlank())
                {
                    return;
                }
                if (machineState.excutionCode[machineState.wordPtr++] != ',')
                {
                    return;
                }
            }
            // Reached only when nothing follows DIM, because every path out of a started loop
            // returns.
            if (!result)
            {
                errorPrint(ERRSTR_SYNTAX_ERROR);
            }
        }

        private void st_end()
        {
            // END prints Ready itself, because stepExecution prints it only when running off the
            // last line, and that check is never reached once the mode is EDIT.
            print(ERRSTR_READY);
            machineState.stateMode = STATE_MODE.EDIT;
        }

        private void st_files()
        {
            var path = localPath() + machineState.currentDirectory;
            var pattern = "*.*";
            var searchOption = System.IO.SearchOption.TopDirectoryOnly;
            if (skipBlank())
            {
                var parameters = getParams(true);
                if (parameters.Length != 0 && parameters[0] is string)
                {
                    var fname = parameters[0] as string;
                    // A rooted spec is still appended below the search root after a backslash,
                    // then split into directory and pattern in the same way.
                    if (System.IO.Path.IsPathRooted(fname))
                    {
                        path += "\\" + fname;
                        var pathname = System.IO.Path.GetFileName(path);
                        if (pathname != "")
                        {
                            path = System.IO.Path.GetDirectoryName(path);
                            pattern = pathname;
                        }
                    }
                    else
                    {
                        path += System.IO.Path.GetDirectoryName(fname);
                        var pathname = System.IO.Path.GetFileName(fname);
                        if (pathname != "")
                        {
                            pattern = pathname;
                        }
                    }
                    if (parameters.Length > 1 && parameters[1] is int && (int)parameters[1] != 0)
                    {
                        searchOption = System.IO.SearchOption.AllDirectories;
                    }
                }
                else if (parameters.Length != 0 && parameters[0] is int && (int)parameters[0] != 0)
                {
                    searchOption = System.IO.SearchOption.AllDirectories;
                }
            }
            // A null result from searchFile counts as failure. On success the listing is queued
            // rather than printed here.
            delayCommand.files = searchFile(path, pattern, searchOption);
            if (delayCommand.files != null)
            {
                delayCommand.flag = true;
                delayCommand.command = KEYWORD.FILES;
                // ptr and end start at the first entry of files[0]; end moves to 1 once that group
                // is exhausted.
                delayCommand.ptr = 0;
                delayCommand.end = 0;
                delayCommand.path = path;
            }
            else
            {
                errorPrint(ERRSTR_FAILURE_FILES);
            }
        }

        /// <summary>
        /// FOR var = start TO limit [STEP step] runs the start assignment through setVariable, then
        /// only records where the limit and step expressions sit. They are evaluated here just to
        /// move past them, and NEXT evaluates them again on each pass, so a limit held in a
        /// variable changed inside the loop takes effect. The pushed entry resumes just after this
        /// statement, at the start of the loop body. A full stack or any missing part ends with
        /// Syntax Error.
        /// </summary>
        private void st_for()
        {
            STACK stack = new STACK(STACK_TYPE.FOR);
            if (skipBlank())
            {
                // The offset of the variable token lets NEXT both check its own variable and read
                // and write the counter.
                stack.variablePtr = machineState.wordPtr;
                byte varType = machineState.excutionCode[machineState.wordPtr++];
                // setVariable consumes "var = start" and stores start. It returns true for any
                // scalar token, including after it has printed an error.
                if (setVariable((char)varType))
                {
                    if (skipBlank() && machineState.excutionCode[machineState.wordPtr++] == (int)KEYWORD.TO)
                    {
                        if (skipBlank())
                        {
                            // Offset of the first byte of the limit expression; the expr() call
                            // below only advances past it.
                            stack.toPtr = machineState.wordPtr;
                            expr();
                            if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.STEP)
                            {
                                machineState.wordPtr++;
                                if (skipBlank())
                                {
                                    stack.stepPtr = machineState.wordPtr;
                                    exprInt();
                                }
                            }
                            // The resume point is right after the FOR statement, normally the ':'
                            // or end of line that precedes the body.
                            stack.linePtr = machineState.linePtr;
                            stack.wordPtr = machineState.wordPtr;
                            if (push(stack))
                            {
                                return;
                            }
                        }
                    }
                }
            }
            errorPrint(ERRSTR_SYNTAX_ERROR);
        }

        /// <summary>
        /// FCLOSE handle accepts only a BinaryReader or BinaryWriter, the kind of object FOPEN's
        /// open call provides. Anything else, or no argument, gives Missing parameter.
        /// </summary>
        private void st_fclose()
        {
            if (skipBlank())
            {
                var parameters = getParams();
                if (parameters.Length != 0)
                {
                    if (parameters[0] as System.IO.BinaryReader != null || parameters[0] as System.IO.BinaryWriter != null)
                    {
                        fclose(parameters[0]);
                        return;
                    }
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// FREAD target, handle[, bytes] first evaluates the whole argument list to reach the
        /// handle. It then rewinds wordPtr to the target so setValue can parse the target's token
        /// and any index list and store into it, and finally moves back to the end of the
        /// arguments. The declared type of the target decides what is read from the reader.
        /// </summary>
        private void st_fread()
        {
            if (skipBlank())
            {
                var ptr = machineState.wordPtr;
                var parameters = getParams(true);
                if (parameters.Length > 1 && parameters[1] is System.IO.BinaryReader)
                {
                    System.IO.BinaryReader reader = parameters[1] as System.IO.BinaryReader;
                    var mptr = machineState.wordPtr;
                    machineState.wordPtr = ptr;
                    KEYWORD type = (KEYWORD)machineState.excutionCode[ptr];
                    int useNo = machineState.excutionCode[ptr + 1];
                    DEF_TYPE def_type = DEF_TYPE.INT;
                    switch (type)
                    {
                        case KEYWORD.VARIABLE:
                            def_type = machineState.variable[useNo].type;
                            break;
                        case KEYWORD.VARIABLE_ARRAY:
                            def_type = machineState.variableArray[useNo].type;
                            break;
                    }
                    if (type == KEYWORD.VARIABLE || type == KEYWORD.VARIABLE_ARRAY)
                    {
                        switch (def_type)
                        {
                            case DEF_TYPE.INT:
                                // An INT target reads the given number of bytes (default 4) into a
                                // buffer of at least 4 and rebuilds the value with BitConverter,
                                // so fewer bytes leave the high bytes zero. Reading 2 bytes, 0x34
                                // then 0x12, gives 0x1234 on a little-endian machine. More than 4
                                // bytes are all read, but only the first 4 count.
                                int size = 4;
                                int num;
                                if (parameters.Length > 2 && parameters[2] is int)
                                {
                                    num = (int)parameters[2];
                                }
                                else
                                {
                                    num = size;
                                }
                                byte[] buff = new byte[Math.Max(size, num)];
                                for (int i = 0; i < num; i++)
                                {
                                    buff[i] = reader.ReadByte();
                                }
                                setValue((double)BitConverter.ToInt32(buff, 0));
                                machineState.wordPtr = mptr;
                                return;
                            case DEF_TYPE.FLOAT:
                                // A FLOAT target reads a 4-byte single, which setValue stores as a
                                // double.
                                setValue(reader.ReadSingle());
                                machineState.wordPtr = mptr;
                                return;
                            case DEF_TYPE.STR:
                                // Reads chars up to a zero char or the end of the file; the
                                // marker is not kept.
                                List<char> list = new List<char>();
                                int a;
                                while ((a = reader.Read()) > 0)
                                {
                                    list.Add((char)a);
                                }
                                setValue(new string(list.ToArray()));
                                machineState.wordPtr = mptr;
                                return;
                            // An @ target has no binary form here, so it is rejected.
                            default:
                                errorPrint(ERRSTR_MISSING_PARAMETER);
                                return;
                        }
                    }
                    machineState.wordPtr = mptr;
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// FWRITE value, handle[, bytes]: an int writes its low-order bytes, count given by the
        /// third argument (default 4), as raw bytes; a float writes 4 bytes; a string writes its
        /// chars.
        /// </summary>
        private void st_fwrite()
        {
            if (skipBlank())
            {
                var parameters = getParams();
                if (parameters.Length > 1 && parameters[1] is System.IO.BinaryWriter)
                {
                    System.IO.BinaryWriter writer = parameters[1] as System.IO.BinaryWriter;
                    if (parameters[0] is int)
                    {
                        int size = 4;
                        int num;
                        if (parameters.Length > 2 && parameters[2] is int)
                        {
                            num = (int)parameters[2];
                        }
                        else
                        {
                            num = size;
                        }
                        // GetBytes gives all 4 bytes of the int and Write sends the first num of
                        // them, so FWRITE 258, h, 1 writes the single byte 2 on a little-endian
                        // machine. A count above 4 makes Write throw, which stepExecution reports
                        // as Runtime Error.
                        byte[] buff = BitConverter.GetBytes((int)parameters[0]);
                        writer.Write(buff, 0, num);
                        return;
                    }
                    else if (parameters[0] is float || parameters[0] is double)
                    {
                        // A double from a FLOAT expression is narrowed to a 4-byte single, the
                        // same form FREAD reads for a FLOAT target.
                        writer.Write(Convert.ToSingle(parameters[0]));
                        return;
                    }
                    else if (parameters[0] is string)
                    {
                        // No zero char follows the text, so a later FREAD into a string reads on
                        // until a zero char or the end of the file, which may include text written
                        // after this.
                        char[] val = (parameters[0] as string).ToArray();
                        writer.Write(val);
                        return;
                    }
                    else
                    {
                        errorPrint(ERRSTR_MISSING_PARAMETER);
                    }
                }
            }
        }

        /// <summary>
        /// GOTO line|label jumps to an exact line number or to a label at the start of a line. Used
        /// from a direct command, it switches to RUN without resetting the stack, variables or DATA
        /// cursor, unlike RUN.
        /// </summary>
        private void st_goto()
        {
            if (skipBlank())
            {
                if (machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.INT)
                {
                    int line = lineToIndex(getInt());
                    if (line >= 0)
                    {
                        // linePtr holds a line index; wordPtr 0 starts that line from its first
                        // byte.
                        machineState.linePtr = line;
                        machineState.wordPtr = 0;
                        machineState.stateMode = STATE_MODE.RUN;
                        return;
                    }
                    else
                    {
                        errorPrint(ERRSTR_UNDEFINED_LINE_NUMBER);
                    }
                }
                else if (machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.LABEL)
                {
                    int offset = labelToIndex(getLabel());
                    if (offset >= 0)
                    {
                        machineState.linePtr = offset;
                        machineState.wordPtr = 0;
                        machineState.stateMode = STATE_MODE.RUN;
                        return;
                    }
                    else
                    {
                        errorPrint(ERRSTR_UNDEFINED_LABEL);
                    }
                }
            }
            errorPrint(ERRSTR_SYNTAX_ERROR);
        }

        /// <summary>
        /// Works like GOTO, but first pushes a GOSUB entry with the current position. By then
        /// wordPtr is past the line-number or label operand, so RETURN continues with whatever
        /// follows on the calling line. A full stack gives Stack Overflow and no jump.
        /// </summary>
        private void st_gosub()
        {
            if (skipBlank())
            {
                if (machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.INT)
                {
                    int line = lineToIndex(getInt());
                    if (line >= 0)
                    {
                        if (push(new STACK(STACK_TYPE.GOSUB, machineState.linePtr, machineState.wordPtr)))
                        {
                            machineState.linePtr = line;
                            machineState.wordPtr = 0;
                            machineState.stateMode = STATE_MODE.RUN;
                            return;
                        }
                        else
                        {
                            errorPrint(ERRSTR_STACK_OVERFLOW);
                        }
                    }
                    else
                    {
                        errorPrint(ERRSTR_UNDEFINED_LINE_NUMBER);
                    }
                }
                else if (machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.LABEL)
                {
                    int offset = labelToIndex(getLabel());
                    if (offset >= 0)
                    {
                        if (push(new STACK(STACK_TYPE.GOSUB, machineState.linePtr, machineState.wordPtr)))
                        {
                            machineState.linePtr = offset;
                            machineState.wordPtr = 0;
                            machineState.stateMode = STATE_MODE.RUN;
                            return;
                        }
                        else
                        {
                            errorPrint(ERRSTR_STACK_OVERFLOW);
                        }
                    }
                    else
                    {
                        errorPrint(ERRSTR_UNDEFINED_LABEL);
                    }
                }
            }
            errorPrint(ERRSTR_SYNTAX_ERROR);
        }

        /// <summary>
        /// IF cond THEN target|statements evaluates the condition through exprInt. Any nonzero
        /// integer is true, while a fraction such as 0.5 truncates to 0 and counts as false;
        /// comparisons yield -1 or 0. When the condition holds and THEN is followed by a line
        /// number or label, execution jumps there. Otherwise the statements after THEN simply run
        /// next, as stepExecution continues on the same line.
        /// </summary>
        private void st_if()
        {
            int res = exprInt();
            if (skipBlank())
            {
                if (machineState.excutionCode[machineState.wordPtr++] == (int)KEYWORD.THEN)
                {
                    if (res != 0)
                    {
                        if (skipBlank())
                        {
                            int line = -1;
                            byte code = machineState.excutionCode[machineState.wordPtr];
                            if (code == (int)KEYWORD.INT || code == (int)KEYWORD.LABEL)
                            {
                                if (code == (int)KEYWORD.INT)
                                {
                                    // exprInt reads the whole expression that starts at the INT
                                    // token, so THEN 100 yields 100 and moves wordPtr past it.
                                    line = lineToIndex(exprInt());
                                }
                                else
                                {
                                    line = labelToIndex(getLabel());
                                }
                                if (line < 0)
                                {
                                    errorPrint(ERRSTR_UNDEFINED_LINE_NUMBER);
                                    return;
                                }
                                machineState.linePtr = line;
                                machineState.wordPtr = 0;
                                machineState.stateMode = STATE_MODE.RUN;
                            }
                        }
                    }
                    else
                    {
                        // False condition skips the rest of the line being run, including any
                        // statements after colons.
                        machineState.wordPtr = machineState.excutionCode.Count;
                    }
                }
            }
        }

        /// <summary>
        /// INPUT ["prompt"{,|;}] var prints the optional prompt, followed by a newline when ','
        /// comes after it and nothing after ';'. It then stores what input() returns. Only a scalar
        /// variable is accepted, and the value is stored as returned, without the per-type
        /// conversion setValue performs.
        /// </summary>
        private void st_input()
        {
            if (skipBlank())
            {
                if (machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.STRING)
                {
                    print(getString());
                    if (skipBlank())
                    {
                        byte code = machineState.excutionCode[machineState.wordPtr++];
                        if (code == ',')
                        {
                            print("\n");
                        }
                        else if (code != ';')
                        {
                            errorPrint(ERRSTR_SYNTAX_ERROR);
                            return;
                        }
                    }
                }
                if (skipBlank() && machineState.excutionCode[machineState.wordPtr++] == (int)KEYWORD.VARIABLE)
                {
                    machineState.variable[machineState.excutionCode[machineState.wordPtr++]].val = input();
                    return;
                }
            }
            errorPrint(ERRSTR_SYNTAX_ERROR);
        }

        /// <summary>
        /// KILL name passes the name to delete(), which reports success as a bool.
        /// </summary>
        private void st_kill()
        {
            if (skipBlank())
            {
                var parameters = getParams();
                if (parameters.Length != 0 && parameters[0] is string)
                {
                    if (delete(parameters[0] as string))
                    {
                        return;
                    }
                    else
                    {
                        errorPrint(ERRSTR_FAILED_TO_KILL);
                    }
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        private void st_list()
        {
            int start = 0;
            int end = machineState.code.Count - 1;
            if (skipBlank())
            {
                if (machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.INT)
                {
                    start = lineToIndex(getInt(), 1);
                    end = start;
                }
                else if (machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.LABEL)
                {
                    start = labelToIndex(getLabel());
                    if (start < 0)
                    {
                        errorPrint(ERRSTR_UNDEFINED_LABEL);
                        return;
                    }
                    end = start;
                }
                if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '-')
                {
                    machineState.wordPtr++;
                    end = machineState.code.Count - 1;
                    if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.INT)
                    {
                        end = lineToIndex(getInt(), 2);
                    }
                }
            }
            delayCommand.flag = true;
            delayCommand.command = KEYWORD.LIST;
            delayCommand.ptr = start;
            delayCommand.end = end;
        }

        /// <summary>
        /// LOAD empties the program before calling load(), so a failed load leaves no program.
        /// Variable tables are not cleared here.
        /// </summary>
        private void st_load()
        {
            if (skipBlank())
            {
                var parameters = getParams();
                machineState.code.Clear();
                if (parameters.Length != 0 && parameters[0] is string)
                {
                    if (!load(parameters[0] as string))
                    {
                        errorPrint(ERRSTR_FAILED_TO_LOAD);
                    }
                    return;
                }
            }
            errorPrint(ERRSTR_FAILED_TO_LOAD);
        }

        /// <summary>
        /// LOCATE needs exactly two values; getParams with the int flag truncates fractions to int.
        /// </summary>
        private void st_locate()
        {
            if (skipBlank())
            {
                var parameters = getParams(true);
                if (parameters.Length == 2 && parameters[0] is int && parameters[1] is int)
                {
                    locate((int)parameters[0], (int)parameters[1]);
                    return;
                }
            }
            errorPrint(ERRSTR_MISSING_OPERAND);
        }

        /// <summary>
        /// MKDIR name creates the directory below the current directory. A false result from mkdir
        /// prints Could not create directory.
        /// </summary>
        private void st_mkdir()
        {
            if (skipBlank())
            {
                var parameters = getParams();
                if (parameters.Length != 0 && parameters[0] is string)
                {
                    var path = localPath() + machineState.currentDirectory + parameters[0]?.ToString();
                    if (mkdir(path))
                    {
                        return;
                    }
                    else
                    {
                        errorPrint(ERRSTR_COULD_NOT_CREATE_DIRECTORY);
                    }
                    return;
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// The program is cleared together with both variable tables. Tokens refer to variables by
        /// table position, so dropping the tables while keeping the lines would leave lines
        /// pointing at missing slots.
        /// </summary>
        private void st_new()
        {
            initializeRuntime();
            machineState.variable.Clear();
            machineState.variableArray.Clear();
            machineState.code.Clear();
            machineState.stateMode = STATE_MODE.EDIT;
        }

        private void st_next()
        {
            STACK stack = getStack();
            if (stack != null && stack.type == STACK_TYPE.FOR)
            {
                // In DIRECT mode the FOR sits on the same command line, so a copy of that line is
                // compared. In RUN mode the FOR line's stored bytes are used.
                var code = new List<byte>(machineState.excutionCode);
                if (machineState.stateMode == STATE_MODE.RUN)
                {
                    code = machineState.code[stack.linePtr].code;
                }
                if (skipBlank())
                {
                    byte varType = machineState.excutionCode[machineState.wordPtr];
                    if (varType == (int)KEYWORD.VARIABLE || varType == (int)KEYWORD.VARIABLE_ARRAY)
                    {
                        if (code[stack.variablePtr] != machineState.excutionCode[machineState.wordPtr] ||
                                code[stack.variablePtr + 1] != machineState.excutionCode[machineState.wordPtr + 1])
                        {
                            errorPrint(ERRSTR_NEXT_WITHOUT_FOR);
                            return;
                        }
                        // Together with the increment below, this skips the variable token and its
                        // index byte. A ':' needs only the single step.
                        machineState.wordPtr += 1;
                    }
                    else if (varType != ':')
                    {
                        errorPrint(ERRSTR_SYNTAX_ERROR);
                        return;
                    }
                    machineState.wordPtr += 1;
                }
                // Saved before excutionCode is swapped, because the offsets used below belong to
                // the FOR line, not to the NEXT line.
                int mWordPtr = machineState.wordPtr;
                if (machineState.stateMode == STATE_MODE.RUN)
                {
                    // stepExecution reloads excutionCode from linePtr on every step, so the FOR
                    // line loaded here is replaced before the next statement runs, whichever way
                    // the loop goes.
                    machineState.excutionCode = machineState.code[stack.linePtr].code;
                }

                machineState.wordPtr = stack.toPtr;
                double to = expr();

                // stepPtr is -1 when there is no STEP. wordPtr is set first, but it is only read
                // when a STEP exists; otherwise step stays 1.
                machineState.wordPtr = stack.stepPtr;
                double step = 1.0;
                if (stack.stepPtr >= 0)
                {
                    step = expr();
                }

                machineState.wordPtr = stack.variablePtr;
                // calcValue reads the counter through its token at variablePtr; setValue then
                // writes through the same token, converting to the variable's type.
                double value = calcValue();
                value += step;

                machineState.wordPtr = stack.variablePtr;
                setValue(value);

                // A zero or negative step takes the second branch, which continues while the value
                // is at or above the limit.
                if (step > 0.0)
                {
                    if (value <= to)
                    {
                        machineState.linePtr = stack.linePtr;
                        machineState.wordPtr = stack.wordPtr;
                        return;
                    }
                }
                else
                {
                    if (value >= to)
                    {
                        machineState.linePtr = stack.linePtr;
                        machineState.wordPtr = stack.wordPtr;
                        return;
                    }
                }
                machineState.wordPtr = mWordPtr;
                // The loop is finished: the FOR entry is dropped, and the counter keeps its last
                // value, past the limit.
                machineState.stackPtr--;
                return;
            }
            errorPrint(ERRSTR_NEXT_WITHOUT_FOR);
        }

        /// <summary>
        /// ON n GOTO|GOSUB t0, t1, ... picks a target by zero-based n, so ON 1 GOTO 100, 200 jumps
        /// to 200. Targets may be line numbers or labels; getParams returns labels as strings,
        /// which is how the string branch finds them. For GOSUB the return entry is pushed after
        /// the whole list has been read, so RETURN continues after the ON statement. An n outside
        /// the list runs on to the next statement.
        /// </summary>
        private void st_on()
        {
            if (skipBlank())
            {
                int no = exprInt();
                if (skipBlank())
                {
                    byte code = machineState.excutionCode[machineState.wordPtr++];
                    if (code == (int)KEYWORD.GOTO || code == (int)KEYWORD.GOSUB)
                    {
                        var parameters = getParams();
                        if (0 <= no && no < parameters.Length)
                        {
                            if (code == (int)KEYWORD.GOSUB)
                            {
                                push(new STACK(STACK_TYPE.GOSUB, machineState.linePtr, machineState.wordPtr));
                            }
                            int line = -1;
                            if (parameters[no] is int)
                            {
                                line = lineToIndex((int)parameters[no]);
                            }
                            else if (parameters[no] is string)
                            {
                                line = labelToIndex(parameters[no] as string);
                            }
                            if (line >= 0)
                            {
                                machineState.linePtr = line;
                                machineState.wordPtr = 0;
                                machineState.stateMode = STATE_MODE.RUN;
                                return;
                            }
                        }
                    }
                    else
                    {
                        errorPrint(ERRSTR_SYNTAX_ERROR);
                        return;
                    }
                }
                else
                {
                    errorPrint(ERRSTR_SYNTAX_ERROR);
                    return;
                }
            }
            else
            {
                errorPrint(ERRSTR_MISSING_OPERAND);
                return;
            }
        }

        /// <summary>
        /// PRINT items separated by ',' (prints a tab) run until ':', ';' or a ' comment; the
        /// leading token decides whether an item is formatted as a string, float or int. A
        /// trailing ';' suppresses the newline.
        /// </summary>
        private void st_print()
        {
            while (machineState.wordPtr < machineState.excutionCode.Count)
            {
                if (skipBlank())
                {
                    byte code = machineState.excutionCode[machineState.wordPtr];
                    if (code == ':' || code == ';' || code == '\'')
                    {
                        break;
                    }
                    switch (code)
                    {
                        case (byte)KEYWORD.STRING:
                        case (byte)KEYWORD.TIME:
                        case (byte)KEYWORD.DATE:
                        case (byte)KEYWORD.STR:
                        case (byte)KEYWORD.MID:
                        case (byte)KEYWORD.LEFT:
                        case (byte)KEYWORD.RIGHT:
                        case (byte)KEYWORD.STRING_:
                        case (byte)KEYWORD.CHR:
                        case (byte)KEYWORD.HEX_:
                            print(exprString());
                            break;

                        case (byte)KEYWORD.FLOAT:
                        case (byte)KEYWORD.RND:
                        case (byte)KEYWORD.ABS:
                        case (byte)KEYWORD.SGN:
                        case (byte)KEYWORD.INT_:
                        case (byte)KEYWORD.SIN:
                        case (byte)KEYWORD.COS:
                        case (byte)KEYWORD.TAN:
                        case (byte)KEYWORD.ASIN:
                        case (byte)KEYWORD.ACOS:
                        case (byte)KEYWORD.ATAN:
                        case (byte)KEYWORD.SQR:
                        case (byte)KEYWORD.RADIAN:
                        case (byte)KEYWORD.DEGREE:
                        case (byte)KEYWORD.VAL:
                        case (byte)KEYWORD.ASC:
                        case (byte)KEYWORD.POINT:
                            // Float results are narrowed to float and printed with "R", the
                            // shortest text that parses back to the same float, so 0.1 prints as
                            // 0.1 rather than as a longer double text.
                            print(((float)exprFloat()).ToString("R"));
                            break;
                        // INKEY is printed directly and its single token byte skipped, so it is
                        // not combined with any operator that follows.
                        case (byte)KEYWORD.INKEY:
                            print(inkey());
                            machineState.wordPtr += 1;
                            break;
                        case (byte)',':
                            print("\t");
                            machineState.wordPtr += 1;
                            break;
                        case (byte)KEYWORD.VARIABLE:
                            // For a variable, its declared type picks the formatter. The INT
                            // branch truncates the whole expression through exprInt, not just the
                            // variable.
                            var type = machineState.variable[machineState.excutionCode[machineState.wordPtr + 1]].type;
                            switch (type)
                            {
                                case DEF_TYPE.INT:
                                    print(exprInt().ToString());
                                    break;
                                case DEF_TYPE.FLOAT:
                                    print(((float)exprFloat()).ToString("R"));
                                    break;
                                case DEF_TYPE.STR:
                                    print(exprString());
                                    break;
                                case DEF_TYPE.EXP:
                                    print(getExpInfo(getVariableExp()));
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case (byte)KEYWORD.VARIABLE_ARRAY:
                            var typeArray = machineState.variableArray[machineState.excutionCode[machineState.wordPtr + 1]].type;
                            switch (typeArray)
                            {
                                case DEF_TYPE.INT:
                                    print(exprInt().ToString());
                                    break;
                                case DEF_TYPE.FLOAT:
                                    print(((float)exprFloat()).ToString("R"));
                                    break;
                                case DEF_TYPE.STR:
                                    print(exprString());
                                    break;
                                case DEF_TYPE.EXP:
                                    print(getExpInfo(getVariableExpArray()));
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // Anything else, such as an integer literal, parentheses or a leading '-',
                        // is printed through exprInt. So PRINT 7/2 prints 3, while PRINT 7.0/2
                        // starts with a FLOAT token and prints 3.5.
                        default:
                            print(exprInt().ToString());
                            break;
                    }
                }
            }
            // Reached at the end of the line or at ':', ';' or a quote. Only a ';' is consumed
            // here.
            if (machineState.wordPtr < machineState.excutionCode.Count && machineState.excutionCode[machineState.wordPtr] == ';')
            {
                machineState.wordPtr++;
            }
            else
            {
                print("\n");
            }
        }

        /// <summary>
        /// RANDOMIZE seed replaces the generator with one seeded by the integer, so the same seed
        /// repeats the same RND sequence. Without an integer argument the generator is left as it
        /// was.
        /// </summary>
        private void st_randomize()
        {
            if (skipBlank())
            {
                var parameters = getParams();
                if (parameters.Length != 0 && parameters[0] is int)
                {
                    rand = new Random((int)parameters[0]);
                }
            }
        }

        /// <summary>
        /// READ var takes the next DATA item and stores it in a scalar or an array element. read()
        /// switches excutionCode and wordPtr to the DATA line, so both are saved and restored
        /// before the target is parsed. INT and FLOAT targets take numeric items, and a STR target
        /// takes any item, with numbers turned into text. Any other pairing, or a failed read,
        /// prints Missing parameter.
        /// </summary>
        private void st_read()
        {
            // readPtr 0 means the cursor has not yet been placed after a DATA token, either at
            // start or after RESTORE, so the search starts from readLine.
            if (machineState.readPtr == 0)
            {
                seachReadData();
            }
            var wordptr = machineState.wordPtr;
            var excode = machineState.excutionCode;
            object res = read();
            machineState.wordPtr = wordptr;
            machineState.excutionCode = excode;
            if (skipBlank())
            {
                byte code = machineState.excutionCode[machineState.wordPtr];
                // The target token and its index are only peeked at here, so setValue can parse
                // the target in full afterwards.
                int no = machineState.excutionCode[machineState.wordPtr + 1];
                DEF_TYPE type = DEF_TYPE.INT;
                switch (code)
                {
                    case (byte)KEYWORD.VARIABLE:
                        type = machineState.variable[no].type;
                        break;
                    case (byte)KEYWORD.VARIABLE_ARRAY:
                        type = machineState.variableArray[no].type;
                        break;
                }
                if (code == (int)KEYWORD.VARIABLE || code == (int)KEYWORD.VARIABLE_ARRAY)
                {
                    switch (type)
                    {
                        case DEF_TYPE.INT:
                            if (res is int)
                            {
                                setValue((int)res);
                                return;
                            }
                            else if (res is float)
                            {
                                setValue((float)res);
                                return;
                            }
                            break;
                        case DEF_TYPE.FLOAT:
                            if (res is int)
                            {
                                setValue((int)res);
                                return;
                            }
                            else if (res is float)
                            {
                                setValue((float)res);
                                return;
                            }
                            break;
                        case DEF_TYPE.STR:
                            if (res is int)
                            {
                                setValue(((int)res).ToString());
                                return;
                            }
                            else if (res is float)
                            {
                                setValue(((float)res).ToString());
                                return;
                            }
                            else if (res is string)
                            {
                                setValue(res as string);
                                return;
                            }
                            break;
                    }
                }
                errorPrint(ERRSTR_MISSING_PARAMETER);
            }
        }

        /// <summary>
        /// RESTORE line|label moves the DATA cursor to that line, and the next READ searches from
        /// there for a DATA token. An argument is required; without one it prints Missing
        /// parameter.
        /// </summary>
        private void st_restore()
        {
            if (skipBlank())
            {
                if (machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.INT)
                {
                    int line = lineToIndex(getInt());
                    if (line >= 0)
                    {
                        machineState.readLine = line;
                        machineState.readPtr = 0;
                        return;
                    }
                    else
                    {
                        errorPrint(ERRSTR_UNDEFINED_LINE_NUMBER);
                    }
                }
                else if (machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.LABEL)
                {
                    int offset = labelToIndex(getLabel());
                    if (offset >= 0)
                    {
                        machineState.readLine = offset;
                        machineState.readPtr = 0;
                        return;
                    }
                    else
                    {
                        errorPrint(ERRSTR_UNDEFINED_LABEL);
                    }
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// Used for REM, ' and DATA: abandons the rest of the line being run.
        /// </summary>
        private void st_rem()
        {
            machineState.wordPtr = machineState.excutionCode.Count;
        }

        private void st_renum()
        {
            if (machineState.code.Count > 0)
            {
                var newStart = 10;
                int oldStart = machineState.code[0].line;
                var step = 10;
                if (skipBlank())
                {
                    object[] parameters = getParams();
                    if (parameters.Length != 0)
                    {
                        if (parameters[0] is int)
                        {
                            newStart = (int)parameters[0];
                        }
                        else
                        {
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return;
                        }
                    }
                    if (parameters.Length > 1)
                    {
                        if (parameters[1] is int)
                        {
                            oldStart = (int)parameters[1];
                        }
                        else
                        {
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return;
                        }
                    }
                    if (parameters.Length > 2)
                    {
                        if (parameters[2] is int)
                        {
                            step = (int)parameters[2];
                        }
                        else
                        {
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return;
                        }
                    }
                }
                int idx = lineToIndex(oldStart, 1);
                // The check on the previous line keeps the list sorted: the renumbered block must
                // start above every line left untouched.
                if (idx < 0 || (idx > 0 && machineState.code[idx - 1].line >= newStart) || step <= 0)
                {
                    errorPrint(ERRSTR_MISSING_PARAMETER);
                    return;
                }

                // The whole program is scanned before any number changes, so an undefined target
                // aborts with the program unaltered.
                var replaceBuffer = new List<RENUM_BUFFER>();
                for (int i = 0; i < machineState.code.Count; i++)
                {
                    var code = machineState.code[i].code;
                    int p = 0;
                    while (p < machineState.code[i].code.Count)
                    {
                        // The scan goes token by token, skipping each token's payload so bytes
                        // inside numbers or text are not mistaken for keywords.
                        byte key = code[p++];
                        switch (key)
                        {
                            case (byte)KEYWORD.STRING:
                            case (byte)KEYWORD.LABEL:
                                // Text payload: UTF-16 pairs up to the zero terminator. The next
                                // pass reads that terminator as an ignored byte.
                                while (code[p] != 0)
                                {
                                    p += 2;
                                }
                                break;
                            case (byte)KEYWORD.INT:
                            case (byte)KEYWORD.FLOAT:
                            case (byte)KEYWORD.HEX:
                                p += 4;
                                break;
                            case (byte)KEYWORD.VARIABLE:
                            case (byte)KEYWORD.VARIABLE_ARRAY:
                            case (byte)KEYWORD.ENVIRONMENT:
                            case (byte)KEYWORD.ENVIRONMENT_ARRAY:
                                p += 1;
                                break;
                            case 0x09:
                            case 0x20:
                                break;
                            default:
                                // Bytes below 0x80 that are not listed are single-byte symbols
                                // such as operators; a ' comment runs to the end of the line.
                                if (key == '\'')
                                {
                                    // A ' comment holds raw UTF-16 text, which must not be scanned
                                    // as tokens.
                                    p = code.Count;
                                }
                                else if (key >= 0x80)
                                {
                                    if (key == (int)KEYWORD.REM)
                                    {
                                        p = code.Count;
                                    }
                                    else if (key == (int)KEYWORD.GOTO || key == (int)KEYWORD.GOSUB || key == (int)KEYWORD.THEN)
                                    {
                                        // Reads the target list after GOTO, GOSUB or THEN, which
                                        // also covers ON n GOTO lists. Blanks and commas are
                                        // passed over, labels skipped and each line number
                                        // recorded; any other byte ends the list.
                                        while (true)
                                        {
                                            p += 1;
                                            if (p < code.Count)
                                            {
                                                if (code[p] == 0x20)
                                                {
                                                    continue;
                                                }
                                                else if (code[p] == 0x09)
                                                {
                                                    continue;
                                                }
                                            }
                                            if (p >= code.Count)
                                            {
                                                break;
                                            }
                                            else if (code[p] == (int)KEYWORD.LABEL)
                                            {
                                                p++;
                                                while (code[p] != 0)
                                                {
                                                    p += 2;
                                                }
                                            }
                                            else if (code[p] == (int)KEYWORD.INT)
                                            {
                                                p++;
                                                // Kept as a line index rather than a number, so the
                                                // target's new number can be read from that line
                                                // after renumbering.
                                                var refVal = BitConverter.ToInt32(machineState.code[i].code.ToArray(), p);
                                                var idxVal = lineToIndex(refVal);
                                                if (idxVal < 0)
                                                {
                                                    // The message names the missing target and the
                                                    // number of the line that refers to it.
                                                    errorPrint(ERRSTR_UNDEFINED_LINE_NUMBER + " " + refVal.ToString() + " in " + machineState.code[i].line.ToString());
                                                    return;
                                                }
                                                RENUM_BUFFER buffer;
                                                buffer.line = i;
                                                buffer.ptr = p;
                                                buffer.index = idxVal;
                                                replaceBuffer.Add(buffer);
                                                p += 4;
                                            }
                                            else if (code[p] != ',')
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }

                for (int i = idx; i < machineState.code.Count; i++)
                {
                    // The cast keeps only the low 16 bits, so numbers past 65535 wrap around.
                    machineState.code[i].line = (ushort)newStart;
                    newStart += step;
                }

                for (int i = 0; i < replaceBuffer.Count; i++)
                {
                    // The target line's number is read after renumbering, whether or not that line
                    // lay in the renumbered block.
                    var refVal = machineState.code[replaceBuffer[i].index].line;
                    var idxVal = replaceBuffer[i].ptr;
                    var replaceVal = BitConverter.GetBytes((int)refVal);
                    for (int p = 0; p < 4; p++)
                    {
                        // Written in place over the 4-byte INT operand at the offset recorded
                        // during the scan.
                        machineState.code[replaceBuffer[i].line].code[idxVal++] = replaceVal[p];
                    }
                }
            }
            return;
        }

        private void st_return()
        {
            // pop resumes only at an entry pushed by GOSUB. A FOR entry on top is removed as well,
            // and Return without GOSUB is printed.
            if (!pop(STACK_TYPE.GOSUB))
            {
                errorPrint(ERRSTR_RETURN_WITHOUT_GOSUB);
            }
        }

        /// <summary>
        /// RUN [line|label] starts the program from the first line numbered at least line, or from
        /// the label's line. initializeRuntime resets the positions, the stack and the DATA cursor
        /// but keeps variables. It runs before linePtr is set because it zeroes linePtr. More than
        /// one argument is a Syntax Error.
        /// </summary>
        private void st_run()
        {
            int offset = 0;
            if (skipBlank())
            {
                object[] parameters = getParams();
                int paracount = parameters.Length;
                if (paracount != 0)
                {
                    if (paracount == 1)
                    {
                        if (parameters[0] is int)
                        {
                            offset = lineToIndex((int)parameters[0], 1);
                            if (offset < 0)
                            {
                                errorPrint(ERRSTR_UNDEFINED_LINE_NUMBER);
                                return;
                            }
                        }
                        else if (parameters[0] is string)
                        {
                            offset = labelToIndex(parameters[0] as string);
                            if (offset < 0)
                            {
                                errorPrint(ERRSTR_UNDEFINED_LABEL);
                                return;
                            }
                        }
                    }
                    else
                    {
                        errorPrint(ERRSTR_SYNTAX_ERROR);
                        return;
                    }
                }
            }
            machineState.stateMode = STATE_MODE.RUN;
            initializeRuntime();
            machineState.linePtr = offset;
        }

        /// <summary>
        /// SAVE name writes the program through save(). A missing name or a false result prints
        /// Failed to Save.
        /// </summary>
        private void st_save()
        {
            if (machineState.wordPtr < machineState.excutionCode.Count && skipBlank())
            {
                var parameters = getParams();
                if (parameters.Length != 0 && parameters[0] is string)
                {
                    if (!save(parameters[0] as string))
                    {
                        errorPrint(ERRSTR_FAILED_TO_SAVE);
                    }
                    return;
                }
            }
            errorPrint(ERRSTR_FAILED_TO_SAVE);
        }

        /// <summary>
        /// SCREEN with no arguments calls screen(-1, -1), and two integers are passed through
        /// unchanged; anything else is Missing parameter.
        /// </summary>
        private void st_screen()
        {
            skipBlank();
            object[] parameters = getParams(true);
            if (parameters.Length == 0)
            {
                screen(-1, -1);
            }
            else if (parameters.Length == 2 && parameters[0] is int && parameters[1] is int)
            {
                screen((int)parameters[0], (int)parameters[1]);
            }
            else
            {
                errorPrint(ERRSTR_MISSING_PARAMETER);
            }
        }

        /// <summary>
        /// SWAIT t waits until t milliseconds after the tick at which the previous SWAIT started,
        /// so a loop with one SWAIT keeps a fixed period whatever its body costs. Example: SWAIT
        /// 100 at tick 5000 and again at tick 5030 waits until 5100. The first SWAIT measures from
        /// waitBase 0, so it normally does not wait.
        /// </summary>
        private void st_swait()
        {
            uint now = (uint)Environment.TickCount;
            if (skipBlank())
            {
                object[] parameters = getParams(true);
                if (parameters.Length == 1 && parameters[0] is int)
                {
                    int time = (int)parameters[0];
                    delayCommand.flag = true;
                    delayCommand.command = KEYWORD.WAIT;
                    delayCommand.wait = waitBase + (uint)time;
                    // waitBase takes this call's start tick, so the next SWAIT measures from the
                    // start of this one, not from when its wait ended.
                    waitBase = now;
                    return;
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// WAIT t pauses for t milliseconds from now. stepExecution does the waiting: each call
        /// returns without running statements until that tick is reached.
        /// </summary>
        private void st_wait()
        {
            uint startTime = (uint)Environment.TickCount;
            if (skipBlank())
            {
                var parameters = getParams(true);
                if (parameters.Length == 1 && parameters[0] is int)
                {
                    int time = (int)parameters[0];
                    delayCommand.flag = true;
                    delayCommand.command = KEYWORD.WAIT;
                    delayCommand.wait = startTime + (uint)time;
                    return;
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// Splits a 32-bit color laid out as 0xAARRGGBB, with the top byte as alpha. -1 gives 255
        /// in every channel, opaque white, the default for LINE, CIRCLE, PAINT and PSET. 0, GRECT's
        /// default, gives fully transparent black.
        /// </summary>
        private System.Drawing.Color intToColor(int col)
        {
            return System.Drawing.Color.FromArgb((col >> 24) & 0xff, (col >> 16) & 0xff, (col >> 8) & 0xff, col & 0xff);
        }

        private int getScreenOption()
        {
            int no = 0;
            if (skipBlank() && machineState.excutionCode[machineState.wordPtr] != '(')
            {
                no = (int)expr();
                if (skipBlank())
                {
                    if (machineState.excutionCode[machineState.wordPtr++] == ',')
                    {
                        skipBlank();
                    }
                }
            }
            return no;
        }

        /// <summary>
        /// GCLS [color] passes -1 when no integer color is given.
        /// </summary>
        private void st_gcls()
        {
            int col = -1;
            var parameters = getParams();
            if (parameters.Length != 0 && parameters[0] is int)
            {
                col = (int)parameters[0];
            }
            gcls(col);
        }

        /// <summary>
        /// LINE [screen,](x1,y1)-(x2,y2)[, color[, "options"]] checks that both corners are integer
        /// pairs. Options containing "bf" give mode 2, otherwise "b" gives mode 1, and an "a" sets
        /// the da flag; all are passed to line() as they are.
        /// </summary>
        private void st_line()
        {
            int no = getScreenOption();
            if (no < 0)
            {
                errorPrint(ERRSTR_SYNTAX_ERROR);
                return;
            }
            var parameters = getParamsBrackets(true);
            if (parameters.Length != 2 || !(parameters[0] is int) || !(parameters[1] is int))
            {
                errorPrint(ERRSTR_MISSING_PARAMETER);
                return;
            }
            if (skipBlank() && machineState.excutionCode[machineState.wordPtr++] == '-')
            {
                if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                {
                    var parameters2 = getParamsBrackets(true);
                    if (parameters2.Length != 2 || !(parameters2[0] is int) || !(parameters2[1] is int))
                    {
                        errorPrint(ERRSTR_MISSING_PARAMETER);
                        return;
                    }
                    int col = -1;
                    int mode = 0;
                    bool da = false;
                    if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == ',')
                    {
                        machineState.wordPtr++;
                        var parameters3 = getParams(true);

                        if (parameters3.Length != 0 && parameters3[0] is int)
                        {
                            col = (int)parameters3[0];
                        }
                        if (parameters3.Length > 1 && parameters3[1] is string)
                        {
                            string option = (parameters3[1] as string).ToLower();
                            // "bf" is tested first because it also contains "b".
                            if (option.Contains("bf"))
                            {
                                mode = 2;
                            }
                            else if (option.Contains("b"))
                            {
                                mode = 1;
                            }
                            if (option.Contains("a"))
                            {
                                da = true;
                            }
                        }
                    }
                    line(no, new System.Drawing.Point((int)parameters[0], (int)parameters[1]),
                        new System.Drawing.Point((int)parameters2[0], (int)parameters2[1]), intToColor(col), mode, da);
                    return;
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// CIRCLE [screen,](x1,y1)-(x2,y2)[, color, ...] passes the rectangle spanned by the two
        /// corners, so (10,10)-(30,20) gives a rectangle at (10,10) of size 20 by 10. After the
        /// color, the first integer is start and the second is step, and further integers are
        /// ignored. Strings containing "f" or "a" set fill and da, in any order.
        /// </summary>
        private void st_circle()
        {
            int no = getScreenOption();
            if (no < 0)
            {
                errorPrint(ERRSTR_SYNTAX_ERROR);
                return;
            }
            var parameters = getParamsBrackets(true);
            if (skipBlank() && machineState.excutionCode[machineState.wordPtr++] == '-')
            {
                if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                {
                    var parameters2 = getParamsBrackets(true);
                    if (parameters2.Length != 2 || !(parameters2[0] is int) || !(parameters2[1] is int))
                    {
                        errorPrint(ERRSTR_MISSING_PARAMETER);
                        return;
                    }
                    int col = -1;
                    bool fill = false;
                    int start = 0;
                    int step = 0;
                    bool da = false;
                    if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == ',')
                    {
                        machineState.wordPtr++;
                        var parameters3 = getParams(true);
                        if (parameters3.Length != 0)
                        {
                            if (parameters3[0] is int)
                            {
                                col = (int)parameters3[0];
                            }
                            else
                            {
                                errorPrint(ERRSTR_MISSING_PARAMETER);
                                return;
                            }
                        }
                        int j = 0;
                        for (int i = 1; i < parameters3.Length; i++)
                        {
                            if (parameters3[i] is int)
                            {
                                switch (j++)
                                {
                                    case 0:
                                        start = (int)parameters3[i];
                                        break;

                                    case 1:
                                        step = (int)parameters3[i];
                                        break;
                                }
                            }
                            else if (parameters3[i] is string)
                            {
                                string option = ((string)parameters3[i]).ToLower();
                                if (option.Contains("f"))
                                {
                                    fill = true;
                                }
                                if (option.Contains("a"))
                                {
                                    da = true;
                                }
                            }
                            else
                            {
                                errorPrint(ERRSTR_MISSING_PARAMETER);
                                return;
                            }
                        }
                    }
                    circle(no, new System.Drawing.Rectangle((int)parameters[0], (int)parameters[1],
                        (int)parameters2[0] - (int)parameters[0], (int)parameters2[1] - (int)parameters[1]), intToColor(col), fill, start, step, da);
                    return;
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// PAINT [screen,](x,y)[, color[, "a"]]. After the comma the color is required, and
        /// getParams stops after two values.
        /// </summary>
        private void st_paint()
        {
            int no = getScreenOption();
            if (no < 0)
            {
                errorPrint(ERRSTR_SYNTAX_ERROR);
                return;
            }
            object[] parameters = getParamsBrackets(true);
            int col = -1;
            bool da = false;
            if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == ',')
            {
                machineState.wordPtr++;
                var parameters3 = getParams(true, 2);
                if (parameters3.Length != 0 && parameters3[0] is int)
                {
                    col = (int)parameters3[0];
                }
                else
                {
                    errorPrint(ERRSTR_MISSING_PARAMETER);
                    return;
                }
                if (parameters3.Length > 1 && parameters3[1] is string)
                {
                    if (((string)parameters3[1]).ToLower().Contains("a"))
                    {
                        da = true;
                    }
                }
            }
            paint(no, new System.Drawing.Point((int)parameters[0], (int)parameters[1]), intToColor(col), da);
        }

        /// <summary>
        /// PSET [screen,](x,y)[, color[, "a"]] takes the same trailing form as PAINT but also
        /// checks that the point is an integer pair.
        /// </summary>
        private void st_pset()
        {
            int no = getScreenOption();
            if (no < 0)
            {
                errorPrint(ERRSTR_SYNTAX_ERROR);
                return;
            }
            var parameters = getParamsBrackets(true);
            if (parameters.Length != 2 || !(parameters[0] is int) || !(parameters[1] is int))
            {
                errorPrint(ERRSTR_MISSING_PARAMETER);
                return;
            }
            int col = -1;
            bool da = false;
            if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == ',')
            {
                machineState.wordPtr++;
                var parameters3 = getParams(true, 2);
                if (parameters3.Length != 0 && parameters3[0] is int)
                {
                    col = (int)parameters3[0];
                }
                else
                {
                    errorPrint(ERRSTR_MISSING_PARAMETER);
                    return;
                }
                if (parameters3.Length > 1 && parameters3[1] is string)
                {
                    if (((string)parameters3[1]).ToLower().Contains("a"))
                    {
                        da = true;
                    }
                }
            }
            pset(no, new System.Drawing.Point((int)parameters[0], (int)parameters[1]), intToColor(col), da);
        }

        /// <summary>
        /// GPUT [screen,](x,y), pattern[, (scale, angle)][, "a"] draws an object value; an integer
        /// or string in place of the pattern is rejected. Scale and angle default to 1 and travel
        /// as the width and height of a SizeF. The option string may follow the pattern directly,
        /// or the bracket after another comma.
        /// </summary>
        private void st_gput()
        {
            int no = getScreenOption();
            if (no < 0)
            {
                errorPrint(ERRSTR_SYNTAX_ERROR);
                return;
            }
            var parameters = getParamsBrackets(true);
            if (parameters.Length == 2 && parameters[0] is int && parameters[1] is int)
            {
                var x = (int)parameters[0];
                var y = (int)parameters[1];
                object pat;
                var scale = 1.0f;
                var angle = 1.0f;
                bool da = false;
                if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == ',')
                {
                    machineState.wordPtr++;
                    parameters = getParams(false, 1);
                    if (parameters.Length == 1 && !(parameters[0] is int) && !(parameters[0] is string))
                    {
                        pat = parameters[0];

                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == ',')
                        {
                            machineState.wordPtr++;
                            if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                            {
                                parameters = getParamsBrackets();
                                if (parameters.Length == 2)
                                {
                                    if (parameters[0] is int)
                                    {
                                        scale = (int)parameters[0];
                                    }
                                    else if (parameters[0] is float)
                                    {
                                        scale = (float)parameters[0];
                                    }
                                    if (parameters[1] is int)
                                    {
                                        angle = (int)parameters[1];
                                    }
                                    else if (parameters[1] is float)
                                    {
                                        angle = (float)parameters[1];
                                    }
                                    if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == ',')
                                    {
                                        machineState.wordPtr++;
                                    }
                                    else
                                    {
                                        gput(no, new System.Drawing.Point(x, y), pat, new System.Drawing.SizeF(scale, angle), da);
                                        return;
                                    }
                                }
                                else
                                {
                                    errorPrint(ERRSTR_MISSING_PARAMETER);
                                    return;
                                }
                            }
                            parameters = getParams();

                            if (parameters.Length != 0 && parameters[0] is string)
                            {
                                if (((string)parameters[0]).ToLower().Contains("a"))
                                {
                                    da = true;
                                }
                            }
                        }
                        gput(no, new System.Drawing.Point(x, y), pat, new System.Drawing.SizeF(scale, angle), da);
                        return;
                    }
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// GSAVE name, graphic[, "p"|"j"] replaces the file extension with .png for an option
        /// starting with p, .jpg for one starting with j, and .bmp otherwise. So "pic.dat" with "p"
        /// is saved as "pic.png".
        /// </summary>
        private void st_gsave()
        {
            if (skipBlank())
            {
                var parameters = getParams();
                if (parameters.Length >= 2 && (parameters[0] is string) && parameters[1] != null)
                {
                    var fname = parameters[0] as string;
                    var graphic = parameters[1];
                    int type = 0;
                    if (parameters.Length == 3 && (parameters[2] is string))
                    {
                        string option = (parameters[2] as string).ToLower();
                        if (option[0] == 'p')
                        {
                            type = 1;
                        }
                        else if (option[0] == 'j')
                        {
                            type = 2;
                        }
                    }
                    var extension = new string[] { ".bmp", ".png", ".jpg" };
                    fname = System.IO.Path.ChangeExtension(fname, extension[type]);
                    if (gsave(fname, graphic))
                    {
                        return;
                    }
                    else
                    {
                        errorPrint(ERRSTR_FAILED_TO_SAVE);
                        return;
                    }
                }
            }
            errorPrint(ERRSTR_SYNTAX_ERROR);
        }

        /// <summary>
        /// GREAD builds a pattern with createPattern and stores it in an @ variable or array
        /// element. When the first token is not an @ variable, width and height come first and
        /// width times height integers are read from DATA. Otherwise the pixel values come from an
        /// array named after the target. An array target takes (pbit[, pos1[, pos2]]) and receives
        /// the pattern at element [pos2, pos1, pos3], where pos3 comes from the source array's
        /// bracket.
        /// </summary>
        private void st_gread()
        {
            int width = 0;
            int height = 0;
            int dim = 1;
            int pbit = 0;
            bool fArray = false;
            int pos1 = 0;
            int pos2 = 0;
            int pos3 = 0;

            if (skipBlank())
            {
                int[,,] patdata = null;
                var code = machineState.excutionCode[machineState.wordPtr];
                var varno = machineState.excutionCode[machineState.wordPtr + 1];
                DEF_TYPE def_type = DEF_TYPE.INT;
                if (code == (int)KEYWORD.VARIABLE)
                {
                    def_type = machineState.variable[varno].type;
                }
                else if (code == (int)KEYWORD.VARIABLE_ARRAY)
                {
                    def_type = machineState.variableArray[varno].type;
                }

                // The first token is only peeked at: an @ variable here means no size was given.
                if (def_type != DEF_TYPE.EXP)
                {
                    var parameters = getParams(true, 2);
                    if (parameters.Length == 2 && (parameters[0] is int) && (parameters[1] is int))
                    {
                        width = (int)parameters[0];
                        height = (int)parameters[1];
                        // A zero size is rejected, and a target must follow the size.
                        if (!skipBlank() || width == 0 || height == 0)
                        {
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return;
                        }
                    }
                    else
                    {
                        errorPrint(ERRSTR_MISSING_PARAMETER);
                        return;
                    }
                }

                // The token after the size, or the first token when no size was given, must be the
                // @ target.
                code = machineState.excutionCode[machineState.wordPtr++];
                varno = machineState.excutionCode[machineState.wordPtr++];

                if (code == (int)KEYWORD.VARIABLE)
                {
                    def_type = machineState.variable[varno].type;
                }
                else if (code == (int)KEYWORD.VARIABLE_ARRAY)
                {
                    def_type = machineState.variableArray[varno].type;
                }

                if (def_type == DEF_TYPE.EXP)
                {
                    if (code == (int)KEYWORD.VARIABLE_ARRAY)
                    {
                        fArray = true;
                        var parameters = getParamsBrackets(true);
                        if (parameters.Length != 0 && parameters[0] is int)
                        {
                            pbit = (int)parameters[0];

                            if (parameters.Length > 1 && parameters[1] is int)
                            {
                                pos1 = (int)parameters[1];

                                if (parameters.Length > 2 && parameters[2] is int)
                                {
                                    pos2 = (int)parameters[2];
                                }
                            }
                        }
                        else
                        {
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return;
                        }
                    }
                    if (width == 0 || height == 0)
                    {
                        if (skipBlank())
                        {
                            if (machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.VARIABLE_ARRAY)
                            {
                                machineState.wordPtr++;
                                var no = machineState.excutionCode[machineState.wordPtr++];
                                dim = machineState.variableArray[no].dim;
                                var val = machineState.variableArray[no].val;
                                patdata = new int[val.GetLength(0), val.GetLength(1), val.GetLength(2)];
                                // BlockCopy keeps row-major order, so patdata[i,j,k] is the source
                                // element [i,j,k]. Null elements become 0 through Convert.ToInt32.
                                Buffer.BlockCopy(val.Cast<object>().Select(v => Convert.ToInt32(v)).ToArray(), 0, patdata, 0, val.Length * sizeof(int));
                                var parameters = getParamsBrackets();
                                if (parameters.Length <= 2)
                                {
                                    if (parameters.Length == 1 && (parameters[0] is int))
                                    {
                                        pos3 = (int)parameters[0];
                                    }
                                }
                                else
                                {
                                    errorPrint(ERRSTR_MISSING_PARAMETER);
                                    return;
                                }
                            }
                            else
                            {
                                errorPrint(ERRSTR_MISSING_PARAMETER);
                                return;
                            }
                        }
                        else
                        {
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return;
                        }
                    }
                    else
                    {
                        // width times height values are read. Each must be an integer; anything
                        // else stops with Out of data after the parse position is restored.
                        int dbit = width * height;
                        if (machineState.readPtr == 0)
                        {
                            seachReadData();
                        }
                        patdata = new int[1, 1, dbit];
                        // read() works on the DATA line's bytes, so the statement's position is
                        // saved here and put back after the loop.
                        var mptr = machineState.wordPtr;
                        var excode = machineState.excutionCode;
                        for (int i = 0; i < dbit; i++)
                        {
                            object data = read();
                            if (data is int)
                            {
                                patdata[0, 0, i] = (int)data;
                            }
                            else
                            {
                                machineState.wordPtr = mptr;
                                machineState.excutionCode = excode;
                                errorPrint(ERRSTR_OUT_OF_DATA);
                                return;
                            }
                        }
                        machineState.wordPtr = mptr;
                        machineState.excutionCode = excode;
                    }
                    if (fArray)
                    {
                        machineState.variableArray[varno].val[pos2, pos1, pos3] = createPattern(width, height, dim, pbit, patdata);
                    }
                    else
                    {
                        machineState.variable[varno].val = createPattern(width, height, dim, pbit, patdata);
                    }
                    return;
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// GRECT [screen,](x,y),(w,h)[, color]. Unlike LINE and CIRCLE, the second pair is the
        /// size, not the far corner. Color defaults to 0.
        /// </summary>
        private void st_grect()
        {
            int no = getScreenOption();
            if (no < 0)
            {
                errorPrint(ERRSTR_SYNTAX_ERROR);
                return;
            }
            var parameters = getParamsBrackets(true);
            if (parameters.Length == 2 && parameters[0] is int && parameters[1] is int && skipBlank() && machineState.excutionCode[machineState.wordPtr++] == ',')
            {
                if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                {
                    var parameters2 = getParamsBrackets(true);
                    if (parameters2.Length == 2 && parameters2[0] is int && parameters2[1] is int)
                    {
                        int col = 0;
                        var parameters3 = getParams();
                        if (parameters3.Length == 1 && parameters3[0] is int)
                        {
                            col = (int)parameters3[0];
                        }
                        grect(no, new System.Drawing.Rectangle((int)parameters[0], (int)parameters[1], (int)parameters2[0], (int)parameters2[1]), intToColor(col));
                        return;
                    }
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// ROLL [screen,](dx, dy) passes both integer offsets to roll().
        /// </summary>
        private void st_roll()
        {
            int no = getScreenOption();
            if (no < 0)
            {
                errorPrint(ERRSTR_SYNTAX_ERROR);
                return;
            }
            var parameters = getParamsBrackets(true);
            int x = 0;
            int y = 0;
            if (parameters.Length == 2 && parameters[0] is int && parameters[1] is int)
            {
                x = (int)parameters[0];
                y = (int)parameters[1];
                roll(no, x, y);
                return;
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// SPUT n, (x,y), pattern[, (scale, angle)]. The leading number is required here, unlike
        /// the optional screen number of the G commands. Scale and angle default to 1, and an
        /// integer or string in place of the pattern is rejected.
        /// </summary>
        private void st_sput()
        {
            if (skipBlank())
            {
                int no = (int)expr();
                if (skipBlank() && machineState.excutionCode[machineState.wordPtr++] == ',' && skipBlank())
                {
                    var parameters = getParamsBrackets(true);
                    if (parameters.Length == 2 && parameters[0] is int && parameters[1] is int)
                    {
                        int x = (int)parameters[0];
                        int y = (int)parameters[1];
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr++] == ',' && skipBlank())
                        {
                            parameters = getParams(false, 1);
                            if (parameters.Length == 1 && !(parameters[0] is int) && !(parameters[0] is string))
                            {
                                var pat = parameters[0];
                                float scale = 1.0f;
                                float angle = 1.0f;
                                if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == ',')
                                {
                                    machineState.wordPtr++;
                                    if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                                    {
                                        parameters = getParamsBrackets();
                                        if (parameters.Length == 2)
                                        {
                                            if (parameters[0] is int)
                                            {
                                                scale = (int)parameters[0];
                                            }
                                            else if (parameters[0] is float)
                                            {
                                                scale = (float)parameters[0];
                                            }
                                            if (parameters[1] is int)
                                            {
                                                angle = (int)parameters[1];
                                            }
                                            else if (parameters[1] is float)
                                            {
                                                angle = (float)parameters[1];
                                            }
                                        }
                                    }
                                }
                                sput(no, new System.Drawing.Point(x, y), pat, new System.Drawing.SizeF(scale, angle));
                                return;
                            }
                        }
                    }
                }
            }
            errorPrint(ERRSTR_MISSING_PARAMETER);
        }

        /// <summary>
        /// SCLS [n] passes -1 when no single integer is given.
        /// </summary>
        private void st_scls()
        {
            int no = -1;
            if (skipBlank())
            {
                var parameters = getParams();
                if (parameters.Length == 1 && (parameters[0] is int))
                {
                    no = (int)parameters[0];
                }
            }
            scls(no);
        }

        private void st_orientation()
        {
            if (skipBlank())
            {
                var parameters = getParams(true);
                if (parameters.Length != 0 && parameters[0] is int)
                {
                    enableOrientation((int)parameters[0] != 0);
                    return;
                }
            }
        }

        /// <summary>
        /// Statement handlers indexed by keyword byte minus 0x80. stepExecution calls the entry for
        /// any byte of 0x80 or above, and a null entry means Syntax Error.
        /// </summary>
        private func[] funcTable = new func[128];

        private void initializeFuncTable()
        {
            for (int i = 0; i < 128; i++)
            {
                funcTable[i] = null;
            }

            funcTable[(int)KEYWORD.CHDIR - 0x80] = st_chdir;
            funcTable[(int)KEYWORD.CLS - 0x80] = st_cls;
            funcTable[(int)KEYWORD.DEFINT - 0x80] = st_defint;
            funcTable[(int)KEYWORD.DEFSNG - 0x80] = st_defsng;
            funcTable[(int)KEYWORD.DEFSTR - 0x80] = st_defstr;
            funcTable[(int)KEYWORD.DIM - 0x80] = st_dim;
            funcTable[(int)KEYWORD.END - 0x80] = st_end;
            funcTable[(int)KEYWORD.FILES - 0x80] = st_files;
            funcTable[(int)KEYWORD.FOR - 0x80] = st_for;
            funcTable[(int)KEYWORD.GOTO - 0x80] = st_goto;
            funcTable[(int)KEYWORD.GOSUB - 0x80] = st_gosub;
            funcTable[(int)KEYWORD.IF - 0x80] = st_if;
            funcTable[(int)KEYWORD.INPUT - 0x80] = st_input;
            funcTable[(int)KEYWORD.KILL - 0x80] = st_kill;
            funcTable[(int)KEYWORD.LIST - 0x80] = st_list;
            funcTable[(int)KEYWORD.LOAD - 0x80] = st_load;
            funcTable[(int)KEYWORD.LOCATE - 0x80] = st_locate;
            funcTable[(int)KEYWORD.MKDIR - 0x80] = st_mkdir;
            funcTable[(int)KEYWORD.NEW - 0x80] = st_new;
            funcTable[(int)KEYWORD.NEXT - 0x80] = st_next;
            funcTable[(int)KEYWORD.ON - 0x80] = st_on;
            funcTable[(int)KEYWORD.PRINT - 0x80] = st_print;
            funcTable[(int)KEYWORD.RANDOMIZE - 0x80] = st_randomize;
            funcTable[(int)KEYWORD.REM - 0x80] = st_rem;
            funcTable[(int)KEYWORD.RENUM - 0x80] = st_renum;
            funcTable[(int)KEYWORD.RETURN - 0x80] = st_return;
            funcTable[(int)KEYWORD.RUN - 0x80] = st_run;
            funcTable[(int)KEYWORD.SAVE - 0x80] = st_save;
            funcTable[(int)KEYWORD.SCREEN - 0x80] = st_screen;
            funcTable[(int)KEYWORD.SWAIT - 0x80] = st_swait;
            funcTable[(int)KEYWORD.WAIT - 0x80] = st_wait;
            // DATA shares REM's handler: when executed, a DATA statement and anything after it on
            // the line are skipped, and READ reaches its items through its own cursor.
            funcTable[(int)KEYWORD.DATA - 0x80] = st_rem;
            funcTable[(int)KEYWORD.READ - 0x80] = st_read;
            funcTable[(int)KEYWORD.RESTORE - 0x80] = st_restore;
            funcTable[(int)KEYWORD.ROLL - 0x80] = st_roll;
            funcTable[(int)KEYWORD.FCLOSE - 0x80] = st_fclose;
            funcTable[(int)KEYWORD.FREAD - 0x80] = st_fread;
            funcTable[(int)KEYWORD.FWRITE - 0x80] = st_fwrite;
            funcTable[(int)KEYWORD.GCLS - 0x80] = st_gcls;
            funcTable[(int)KEYWORD.LINE - 0x80] = st_line;
            funcTable[(int)KEYWORD.CIRCLE - 0x80] = st_circle;
            funcTable[(int)KEYWORD.PAINT - 0x80] = st_paint;
            funcTable[(int)KEYWORD.PSET - 0x80] = st_pset;
            funcTable[(int)KEYWORD.GPUT - 0x80] = st_gput;
            funcTable[(int)KEYWORD.GSAVE - 0x80] = st_gsave;
            funcTable[(int)KEYWORD.GREAD - 0x80] = st_gread;
            funcTable[(int)KEYWORD.GRECT - 0x80] = st_grect;
            funcTable[(int)KEYWORD.SPUT - 0x80] = st_sput;
            funcTable[(int)KEYWORD.SCLS - 0x80] = st_scls;
        }

        public tsBasicCore()
        {
            // The dispatch table is filled once per instance, before any statement can run.
            initializeFuncTable();
        }

        public void initialize()
        {
            // Resets the machine as NEW does, clears the console and prints the banner and Ready.
            st_new();
            st_cls();
            var core = getVersion();
            string str = new String('=', 35) + "\n";
            print(str);
            print(core.ProductName + " Ver " + core.VersionName + "\n");
            print("tsBasic Core Ver " + CORE_VERSION + "\n");
            print(core.Copyright + "\n");
            print(str);
            print(ERRSTR_READY);
        }

        /// <summary>
        /// Zeroes the execution position, empties the FOR/GOSUB stack by resetting stackPtr, and
        /// rewinds the DATA cursor to the first line. Program lines and variables are kept.
        /// </summary>
        private void initializeRuntime()
        {
            machineState.wordPtr = 0;
            machineState.linePtr = 0;
            machineState.stackPtr = 0;
            machineState.readLine = 0;
            machineState.readPtr = 0;
        }

        /// <summary>
        /// Runs at most step iterations and returns, so a caller drives execution by calling it
        /// repeatedly. Each iteration first services any pending delayed command, then takes the
        /// next byte of the current line or command and executes it. Any exception raised
        /// meanwhile, for example by a malformed line, is caught, printed as Runtime Error and ends
        /// the run.
        /// </summary>
        public void stepExecution(int step = 1)
        {
            try
            {
                for (int exe = 0; exe < step; exe++)
                {
                    if (delayCommand.flag)
                    {
                        switch (delayCommand.command)
                        {
                            // LIST prints one program line per call and returns at once, whatever
                            // step is.
                            case KEYWORD.LIST:
                                if (0 <= delayCommand.ptr && delayCommand.ptr <= delayCommand.end)
                                {
                                    print(string.Format("{0,5} ", machineState.code[delayCommand.ptr].line));
                                    print(getSourceString(machineState.code[delayCommand.ptr++].code) + "\n");
                                    return;
                                }
                                else
                                {
                                    delayCommand.flag = false;
                                }
                                break;
                            // FILES prints one entry per call, first files[0] and then files[1].
                            // Moving from one group to the next uses up an iteration without
                            // printing.
                            case KEYWORD.FILES:
                                if (delayCommand.ptr < delayCommand.files[delayCommand.end].Length)
                                {
                                    var targetpath = new Uri(delayCommand.path);
                                    var obj = delayCommand.files[delayCommand.end][delayCommand.ptr++];
                                    // Entries are printed quoted and relative to the searched
                                    // path, with [DIR] after those from files[0].
                                    print(" \"" + targetpath.MakeRelativeUri(new Uri(obj)).ToString() + (delayCommand.end == 0 ? "\" [DIR]\n" : "\"\n"));
                                    return;
                                }
                                else if (delayCommand.end < 1)
                                {
                                    delayCommand.ptr = 0;
                                    delayCommand.end++;
                                    continue;
                                }
                                else
                                {
                                    delayCommand.flag = false;
                                }
                                break;
                            case KEYWORD.WAIT:
                            case KEYWORD.SWAIT:
                                // Until the target tick is reached, each iteration is used up
                                // without running anything. Then the flag is cleared and the same
                                // iteration goes on to run a statement.
                                if ((delayCommand.wait <= (uint)Environment.TickCount) == false)
                                {
                                    continue;
                                }
                                else
                                {
                                    delayCommand.flag = false;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    switch (machineState.stateMode)
                    {
                        case STATE_MODE.EDIT:
                            return;
                        case STATE_MODE.RUN:
                            // Running past the last line ends the program with Ready, as END does.
                            if (machineState.code.Count <= machineState.linePtr)
                            {
                                machineState.stateMode = STATE_MODE.EDIT;
                                print(ERRSTR_READY);
                                return;
                            }
                            // At the end of a line, execution moves to the next line's first byte;
                            // lines are taken in list order, which is line-number order.
                            if (machineState.code[machineState.linePtr].code.Count <= machineState.wordPtr)
                            {
                                machineState.wordPtr = 0;
                                machineState.linePtr++;
                                if (machineState.code.Count <= machineState.linePtr)
                                {
                                    machineState.stateMode = STATE_MODE.EDIT;
                                    print(ERRSTR_READY);
                                    return;
                                }
                            }
                            // Reloaded on every step, so a handler that leaves another line's
                            // bytes in excutionCode, as NEXT does, does not affect the next
                            // statement.
                            machineState.excutionCode = machineState.code[machineState.linePtr].code;
                            break;
                        case STATE_MODE.DIRECT:
                            if (machineState.excutionCode.Count <= machineState.wordPtr)
                            {
                                machineState.stateMode = STATE_MODE.EDIT;
                                print(ERRSTR_READY);
                                return;
                            }
                            break;
                    }
                    // The byte read here is consumed before dispatch, so handlers start just past
                    // their keyword. Blanks and ':' give iterations with no effect.
                    char c = (char)machineState.excutionCode[machineState.wordPtr++];
                    switch (c)
                    {
                        case ' ':
                        case '\t':
                        case ':':
                            break;
                        // A label at the start of a statement is passed over: its text, then the
                        // zero bytes after it.
                        case (char)KEYWORD.LABEL:
                            while (machineState.excutionCode[machineState.wordPtr] != 0)
                            {
                                machineState.wordPtr += 2;
                            }
                            while (machineState.wordPtr < machineState.excutionCode.Count && machineState.excutionCode[machineState.wordPtr] == 0x00)
                            {
                                machineState.wordPtr++;
                            }
                            break;

                        default:
                            // An assignment is tried first. setVariable returns false when c is
                            // not a variable token, and only then is c treated as a comment or a
                            // statement keyword.
                            if (!setVariable(c))
                            {
                                if (c == '\'')
                                {
                                    st_rem();
                                }
                                else if (c >= 0x80 && funcTable[c - 0x80] != null)
                                {
                                    funcTable[c - 0x80]();
                                }
                                else
                                {
                                    errorPrint(ERRSTR_SYNTAX_ERROR);
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
                errorPrint("Runtime Error");
                machineState.stateMode = STATE_MODE.EDIT;
            }
        }

        /// <summary>
        /// Handles "var = expr" and "arr(i[,j[,k]]) = expr", with the variable's type choosing the
        /// evaluator, so A% = 7/2 stores 3. It returns true for any scalar token, even after
        /// printing Syntax Error, and for array assignments that were stored or rejected as out of
        /// range. It returns false for other tokens and for array forms that fail elsewhere, after
        /// printing Missing parameter.
        /// </summary>
        private bool setVariable(char c)
        {
            if (c == (int)KEYWORD.VARIABLE)
            {
                int no = machineState.excutionCode[machineState.wordPtr++];
                if (skipBlank() && machineState.excutionCode[machineState.wordPtr++] == (int)KEYWORD.ASSIGN && skipBlank())
                {
                    switch (machineState.variable[no].type)
                    {
                        case DEF_TYPE.INT:
                            machineState.variable[no].val = exprInt();
                            return true;

                        case DEF_TYPE.FLOAT:
                            machineState.variable[no].val = exprFloat();
                            return true;

                        case DEF_TYPE.STR:
                            machineState.variable[no].val = exprString();
                            return true;

                        case DEF_TYPE.EXP:
                            machineState.variable[no].val = exprExp();
                            return true;
                    }
                }
                errorPrint(ERRSTR_SYNTAX_ERROR);
                return true;
            }
            else if (c == (int)KEYWORD.VARIABLE_ARRAY)
            {
                int no = machineState.excutionCode[machineState.wordPtr++];
                if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                {
                    var parameters = getParamsBrackets(true);
                    if (parameters != null)
                    {
                        var val = machineState.variableArray[no].val;
                        if (parameters.Length == machineState.variableArray[no].dim)
                        {
                            for (int i = 0; i < parameters.Length; i++)
                            {
                                if (parameters[i] is int)
                                {
                                    int chk = (int)parameters[i];
                                    // Index i of the BASIC list is checked against dimension
                                    // Rank-1-i because storage is reversed. After DIM A(2,3),
                                    // A(1,3) is stored at val[0,3,1], while A(3,0) fails because
                                    // dimension 2 has length 3.
                                    if (chk < 0 || chk >= val.GetLength(val.Rank - 1 - i))
                                    {
                                        errorPrint(ERRSTR_OUT_OF_RANGE);
                                        return true;
                                    }
                                }
                            }
                            if (skipBlank() && machineState.excutionCode[machineState.wordPtr++] == (int)KEYWORD.ASSIGN && skipBlank())
                            {
                                switch (parameters.Length)
                                {
                                    case 1:
                                        int idx0 = (int)parameters[0];
                                        switch (machineState.variableArray[no].type)
                                        {
                                            case DEF_TYPE.INT:
                                                machineState.variableArray[no].val[0, 0, idx0] = exprInt();
                                                break;

                                            case DEF_TYPE.FLOAT:
                                                machineState.variableArray[no].val[0, 0, idx0] = exprFloat();
                                                break;

                                            case DEF_TYPE.STR:
                                                machineState.variableArray[no].val[0, 0, idx0] = exprString();
                                                break;

                                            case DEF_TYPE.EXP:
                                                machineState.variableArray[no].val[0, 0, idx0] = exprExp();
                                                break;
                                        }
                                        return true;

                                    case 2:
                                        int idx1 = (int)parameters[0];
                                        int idx2 = (int)parameters[1];
                                        switch (machineState.variableArray[no].type)
                                        {
                                            case DEF_TYPE.INT:
                                                machineState.variableArray[no].val[0, idx2, idx1] = exprInt();
                                                break;

                                            case DEF_TYPE.FLOAT:
                                                machineState.variableArray[no].val[0, idx2, idx1] = exprFloat();
                                                break;

                                            case DEF_TYPE.STR:
                                                machineState.variableArray[no].val[0, idx2, idx1] = exprString();
                                                break;

                                            case DEF_TYPE.EXP:
                                                machineState.variableArray[no].val[0, idx2, idx1] = exprExp();
                                                break;
                                        }
                                        return true;

                                    case 3:
                                        int idx3 = (int)parameters[0];
                                        int idx4 = (int)parameters[1];
                                        int idx5 = (int)parameters[2];
                                        switch (machineState.variableArray[no].type)
                                        {
                                            case DEF_TYPE.INT:
                                                machineState.variableArray[no].val[idx5, idx4, idx3] = exprInt();
                                                break;

                                            case DEF_TYPE.FLOAT:
                                                machineState.variableArray[no].val[idx5, idx4, idx3] = exprFloat();
                                                break;

                                            case DEF_TYPE.STR:
                                                machineState.variableArray[no].val[idx5, idx4, idx3] = exprString();
                                                break;

                                            case DEF_TYPE.EXP:
                                                machineState.variableArray[no].val[idx5, idx4, idx3] = exprExp();
                                                break;
                                        }
                                        return true;
                                }
                            }
                        }
                    }
                }
                errorPrint(ERRSTR_MISSING_PARAMETER);
            }
            return false;
        }

        public void keyBreak()
        {
            // Stops whatever is running or pending, including a LIST, FILES or WAIT in progress.
            // The mode becomes EDIT before errorPrint runs, so Break! is printed without a line
            // number.
            machineState.stateMode = STATE_MODE.EDIT;
            delayCommand.flag = false;
            errorPrint(ERRSTR_BREAK);
        }

        protected void errorPrint(string str)
        {
            // Prints the message with a newline, adding " in <line number>" while a program runs,
            // for example Syntax Error in 120, and switches to EDIT. Callers continue after it
            // returns; the run stops when stepExecution next checks the mode.
            if(machineState.stateMode == STATE_MODE.RUN)
            {
                str += " in " + machineState.code[machineState.linePtr].line.ToString();
            }
            str += "\n";
            print(str);
            machineState.stateMode = STATE_MODE.EDIT;
        }

        private bool push(STACK stack)
        {
            // Adds an entry on top and returns false once all STACK_SIZE slots are in use.
            if (machineState.stackPtr < STACK_SIZE)
            {
                machineState.stack[machineState.stackPtr++] = stack;
                return true;
            }
            return false;
        }

        private bool pop(STACK_TYPE type)
        {
            // Removes the top entry, and when it has the requested type, execution resumes at its
            // saved line index and byte offset. A mismatched entry is still removed and false
            // returned, as it is for an empty stack.
            if (machineState.stackPtr > 0)
            {
                machineState.stackPtr--;
                if (machineState.stack[machineState.stackPtr].type == type)
                {
                    machineState.linePtr = machineState.stack[machineState.stackPtr].linePtr;
                    machineState.wordPtr = machineState.stack[machineState.stackPtr].wordPtr;
                    return true;
                }
            }
            return false;
        }

        private STACK getStack()
        {
            // Looks at the top entry without removing it; null on an empty stack.
            if (machineState.stackPtr > 0)
            {
                return machineState.stack[machineState.stackPtr - 1];
            }
            return null;
        }

        /// <summary>
        /// keywords is grouped by first letter, a to z; a word starting with any other letter is no
        /// keyword. A non-match yields the default KEYWORD value, which callers test with &gt; 0.
        /// </summary>
        private KEYWORD checkReservedWord(string word)
        {
            word = word.ToLowerInvariant();
            if (word[0] < 'a' || 'z' < word[0])
            {
                return default(KEYWORD);
            }
            return keywords[word[0] - 'a'].Where(w => w.Value == word).FirstOrDefault().Key;
        }

        private int checkEnvironmentWord(string word)
        {
            // Position in EnvironmentWord, or -1. This position is the byte the tokenizer stores
            // after the ENVIRONMENT token.
            return Array.IndexOf(EnvironmentWord, word.ToUpperInvariant());
        }

        private int checkEnvironmentArrayWord(string word)
        {
            return Array.IndexOf(EnvironmentArrayWord, word.ToUpperInvariant());
        }

        /// <summary>
        /// Reverse lookup used when listing: each first-letter group is tried for the keyword's
        /// text. A lookup that throws is treated as a miss before the next group is tried, and null
        /// comes back when no group has the keyword.
        /// </summary>
        private string getReservedWord(KEYWORD id)
        {
            string ret = null;
            foreach (var item in keywords)
            {
                try
                {
                    ret = item[id];
                }
                catch (Exception)
                {
                    ret = null;
                }
                if (ret != null)
                {
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the label text, '*' included, that begins the line at index line after any
        /// blanks, or null. Only a label at the start of a line is found this way, so labelToIndex
        /// sees no other labels.
        /// </summary>
        private string getLabel(int line)
        {
            var code = machineState.code[line].code;
            int p = 0;
            while (p < code.Count && (code[p] == ' ' || code[p] == '\t'))
            {
                p++;
            }
            if (code[p] == (int)KEYWORD.LABEL)
            {
                p++;
                var str = new List<byte>();
                while (code[p] != 0)
                {
                    str.Add(code[p++]);
                    str.Add(code[p++]);
                }
                return Encoding.Unicode.GetString(str.ToArray());
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Moves wordPtr past spaces and tabs and reports whether a byte remains. It never consumes
        /// that byte, so callers test the result and then read excutionCode[wordPtr] themselves.
        /// </summary>
        private bool skipBlank()
        {
            while (machineState.wordPtr < machineState.excutionCode.Count)
            {
                byte code = machineState.excutionCode[machineState.wordPtr];
                if (code == ' ' || code == '\t')
                {
                    machineState.wordPtr++;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether a '*' starts a label rather than meaning multiply. It walks back over
        /// trailing blanks of the bytes tokenized so far; a label may start when the walk reaches
        /// the first byte or the last non-blank is ':', ',', GOTO, GOSUB or THEN. So GOTO *LOOP
        /// takes a label, while after a variable, as in A*2, the '*' is normally multiplication.
        /// </summary>
        private bool checkLabel(List<byte> code)
        {
            int ptr = code.Count;
            while (ptr > 0)
            {
                ptr--;
                if (code[ptr] != ' ' && code[ptr] != '\t')
                {
                    break;
                }
            }
            return (ptr == 0 || code[ptr] == ':' || code[ptr] == ',' || code[ptr] == (int)KEYWORD.GOTO || code[ptr] == (int)KEYWORD.GOSUB || code[ptr] == (int)KEYWORD.THEN);
        }

        private int lineToIndex(int line, int above = 0)
        {
            switch (above)
            {
                case 1:
                    return machineState.code.FindIndex(n => n.line >= line);

                case 2:
                    return machineState.code.FindLastIndex(n => n.line <= line);

                default:
                    return machineState.code.FindIndex(n => n.line == line);
            }
        }

        private int labelToIndex(string label)
        {
            // Returns the first line whose leading label equals label exactly. The comparison is
            // case-sensitive and includes the '*'.
            for (int i = 0; i < machineState.code.Count; i++)
            {
                string str = getLabel(i);
                if (label == str)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Evaluates a comma-separated argument list from wordPtr. It stops at the first byte that
        /// cannot start an argument, such as ')' or ':', or once max values are collected. The
        /// leading token picks the evaluator: numeric starts go through exprFloat and become int
        /// when whole and float otherwise, while intFlag truncates every number to int. So "3, 2.5"
        /// gives 3 and 2.5f, or 3 and 2 with intFlag. Labels come back as strings, and a FLOAT
        /// variable as a double unless intFlag is set.
        /// </summary>
        private object[] getParams(bool intFlag = false, int max = Int32.MaxValue)
        {
            List<object> result = new List<object>();
            while (machineState.wordPtr < machineState.excutionCode.Count)
            {
                if (skipBlank())
                {
                    byte key = machineState.excutionCode[machineState.wordPtr];
                    switch (key)
                    {
                        case (byte)KEYWORD.INT:
                        case (byte)KEYWORD.HEX:
                        case (byte)KEYWORD.FLOAT:
                        case (byte)KEYWORD.ENVIRONMENT:
                        case (byte)KEYWORD.ENVIRONMENT_ARRAY:
                        case (byte)'(':
                        case (byte)'-':
                        case (byte)KEYWORD.RND:
                        case (byte)KEYWORD.ABS:
                        case (byte)KEYWORD.SGN:
                        case (byte)KEYWORD.INT_:
                        case (byte)KEYWORD.SIN:
                        case (byte)KEYWORD.COS:
                        case (byte)KEYWORD.TAN:
                        case (byte)KEYWORD.ASIN:
                        case (byte)KEYWORD.ACOS:
                        case (byte)KEYWORD.ATAN:
                        case (byte)KEYWORD.SQR:
                        case (byte)KEYWORD.RADIAN:
                        case (byte)KEYWORD.DEGREE:
                        case (byte)KEYWORD.KEY_STATE:
                        case (byte)KEYWORD.VAL:
                        case (byte)KEYWORD.ASC:
                        case (byte)KEYWORD.POINT:
                            // The whole expression is evaluated from here, so 1+0.5 also ends up
                            // as float 1.5. With intFlag the cast truncates toward zero, giving -2
                            // for -2.7.
                            double val = exprFloat();
                            if (intFlag || val % 1 == 0)
                            {
                                result.Add((int)val);
                            }
                            else
                            {
                                result.Add((float)val);
                            }
                            break;
                        case (byte)KEYWORD.STRING:
                        case (byte)KEYWORD.TIME:
                        case (byte)KEYWORD.DATE:
                        case (byte)KEYWORD.INKEY:
                        case (byte)KEYWORD.STR:
                        case (byte)KEYWORD.MID:
                        case (byte)KEYWORD.LEFT:
                        case (byte)KEYWORD.RIGHT:
                        case (byte)KEYWORD.STRING_:
                        case (byte)KEYWORD.CHR:
                        case (byte)KEYWORD.HEX_:
                            result.Add(exprString());
                            break;
                        case (byte)KEYWORD.LABEL:
                            result.Add(getLabel());
                            break;
                        case (byte)KEYWORD.VARIABLE:
                            // The variable's declared type picks the evaluator for the whole
                            // expression that starts with it, so with A%=5, A%/2 yields 2.
                            switch (machineState.variable[machineState.excutionCode[machineState.wordPtr + 1]].type)
                            {
                                case DEF_TYPE.INT:
                                    result.Add(exprInt());
                                    break;

                                case DEF_TYPE.FLOAT:
                                    if (intFlag)
                                    {
                                        result.Add(exprInt());
                                    }
                                    else
                                    {
                                        result.Add(exprFloat());
                                    }
                                    break;

                                case DEF_TYPE.STR:
                                    result.Add(exprString());
                                    break;

                                case DEF_TYPE.EXP:
                                    result.Add(exprExp());
                                    break;
                            }
                            break;
                        case (byte)KEYWORD.VARIABLE_ARRAY:
                            switch (machineState.variableArray[machineState.excutionCode[machineState.wordPtr + 1]].type)
                            {
                                case DEF_TYPE.INT:
                                    result.Add(exprInt());
                                    break;

                                case DEF_TYPE.FLOAT:
                                    if (intFlag)
                                    {
                                        result.Add(exprInt());
                                    }
                                    else
                                    {
                                        result.Add(exprFloat());
                                    }
                                    break;

                                case DEF_TYPE.STR:
                                    result.Add(exprString());
                                    break;

                                case DEF_TYPE.EXP:
                                    result.Add(exprExp());
                                    break;
                            }
                            break;
                        // A comma only advances, so two commas in a row add no empty argument.
                        case (byte)',':
                            machineState.wordPtr++;
                            break;

                        default:
                            return result.ToArray();
                    }
                    // The limit check runs after each value or comma, so stopping at max leaves
                    // any following comma unread.
                    if (result.Count >= max)
                    {
                        break;
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Parses "(args)" starting exactly at wordPtr, with no blanks skipped before '('. It
        /// returns an empty array when there is no '(' or no closing ')', so callers test the
        /// length. In the second case wordPtr has already moved into the list.
        /// </summary>
        private object[] getParamsBrackets(bool intFlag = false)
        {
            if (machineState.excutionCode[machineState.wordPtr] == '(')
            {
                machineState.wordPtr++;
                var result = getParams(intFlag);
                if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == ')')
                {
                    machineState.wordPtr++;
                    return result;
                }
            }
            return new object[] { };
        }

        private bool checkFloatEqual(double a, double b)
        {
            // Equality for '=' and '<>' uses an absolute tolerance of 0.00001, so 0.1+0.2 = 0.3 is
            // true.
            return (Math.Abs(a - b) < 0.00001);
        }

        private int exprInt()
        {
            // Truncates toward zero: 3.9 gives 3 and -2.7 gives -2.
            return (int)expr();
        }

        private double exprFloat()
        {
            return expr();
        }

        /// <summary>
        /// Lowest precedence: AND, OR, XOR and MOD, applied left to right over comparison results.
        /// The bitwise operators truncate both sides to int. Comparisons yield -1 for true, so AND
        /// and OR on them act as logical operators. MOD is the floating remainder, so 7.5 MOD 2 is
        /// 1.5, and a zero divisor prints Divide By 0 and yields 0.
        /// </summary>
        private double expr()
        {
            var result = expr2nd();
            while (skipBlank())
            {
                var cd = (KEYWORD)machineState.excutionCode[machineState.wordPtr++];
                switch(cd)
                {
                    case KEYWORD.AND:
                        result = ((int)result & (int)expr2nd());
                        continue;

                    case KEYWORD.OR:
                        result = ((int)result | (int)expr2nd());
                        continue;

                    case KEYWORD.XOR:
                        result = ((int)result ^ (int)expr2nd());
                        continue;

                    case KEYWORD.MOD:
                        {
                            var val = expr2nd();
                            if (val != 0)
                            {
                                result %= val;
                                continue;
                            }
                            errorPrint(ERRSTR_DIVIDE_BY_ZERO);
                            return 0;
                        }
                    default:
                        break;
                }
                // Any other byte is put back so the caller sees it.
                machineState.wordPtr--;
                return result;
            }
            return result;
        }

        /// <summary>
        /// Comparison level: &gt;, &gt;=, &lt;, &lt;=, &lt;&gt; and = yield -1 for true and 0 for
        /// false, and chain left to right, so 1&lt;2&lt;3 compares -1 with 3. '=' and '&lt;&gt;' go
        /// through checkFloatEqual, while the ordering tests are exact.
        /// </summary>
        private double expr2nd()
        {
            var res = expr3rd();
            while (skipBlank())
            {
                var cd = (char)machineState.excutionCode[machineState.wordPtr++];
                switch (cd)
                {
                    case '>':
                        if (skipBlank())
                        {
                            if (machineState.excutionCode[machineState.wordPtr] == '=')
                            {
                                machineState.wordPtr++;
                                res = ((res >= expr3rd()) ? -1 : 0);
                            }
                            else
                            {
                                res = ((res > expr3rd()) ? -1 : 0);
                            }
                        }
                        
                        break;

                    case '<':
                        if (skipBlank())
                        {
                            switch ((char)machineState.excutionCode[machineState.wordPtr])
                            {
                                case '=':
                                    machineState.wordPtr++;
                                    res = ((res <= expr3rd()) ? -1 : 0);
                                    break;

                                case '>':
                                    machineState.wordPtr++;
                                    res = (checkFloatEqual(res, expr3rd()) ? 0 : -1);
                                    break;

                                default:

                                    res = ((res < expr3rd()) ? -1 : 0);
                                    break;
                            }
                        }
                        break;

                    case '=':
                        res = ((checkFloatEqual(res, expr3rd()) ? -1 : 0));
                        break;

                    default:
                        machineState.wordPtr--;
                        return res;
                }
            }
            return res;
        }

        /// <summary>
        /// Addition and subtraction, left to right over the products expr4th returns, so 10-4-3 is
        /// 3.
        /// </summary>
        private double expr3rd()
        {
            var result = expr4th();
            while (skipBlank())
            {
                var cd = (char)machineState.excutionCode[machineState.wordPtr++];
                switch (cd)
                {
                    case '+':
                        result += expr4th();
                        continue;

                    case '-':
                        result -= expr4th();
                        continue;
                }
                machineState.wordPtr--;
                return result;
            }
            return result;
        }

        /// <summary>
        /// Multiplication and division, left to right over single values. Division is floating, so
        /// 7/2 is 3.5 until a caller truncates it; dividing by zero prints Divide By 0 and yields
        /// 0.
        /// </summary>
        private double expr4th()
        {
            var result = calcValue();
            while (skipBlank())
            {
                var cd = (char)machineState.excutionCode[machineState.wordPtr++];
                switch (cd)
                {
                    case '*':
                        result *= calcValue();
                        continue;

                    case '/':
                        {
                            var val = calcValue();
                            if (val != 0)
                            {
                                result /= val;
                                continue;
                            }
                            errorPrint(ERRSTR_DIVIDE_BY_ZERO);
                            return 0;
                        }
                }
                machineState.wordPtr--;
                return result;
            }
            return result;
        }

        /// <summary>
        /// Reads one value: a numeric variable or array element, a literal, a parenthesised
        /// expression, unary '-' or NOT, or a numeric function with its bracketed arguments. String
        /// variables fall through to Syntax Error and yield 0. An unknown token also does, after
        /// one byte is skipped.
        /// </summary>
        private double calcValue()
        {
            if (skipBlank())
            {
                var key = (KEYWORD)machineState.excutionCode[machineState.wordPtr];
                switch (key)
                {
                    case KEYWORD.VARIABLE:
                        var type = machineState.variable[machineState.excutionCode[machineState.wordPtr + 1]].type;
                        switch (type)
                        {
                            case DEF_TYPE.INT:
                                return getVariableInt();
                            case DEF_TYPE.FLOAT:
                                return getVariableFloat();
                            default:
                                break;
                        }
                        break;

                    case KEYWORD.VARIABLE_ARRAY:
                        var avType = machineState.variableArray[machineState.excutionCode[machineState.wordPtr + 1]].type;
                        switch (avType)
                        {
                            case DEF_TYPE.INT:
                                return getVariableIntArray();
                            case DEF_TYPE.FLOAT:
                                return getVariableFloatArray();
                            default:
                                break;
                        }
                        break;

                    case KEYWORD.INT:
                    case KEYWORD.HEX:
                        return getInt();
                    case KEYWORD.FLOAT:
                        return getFloat();
                    case (KEYWORD)'(':
                        machineState.wordPtr++;
                        if (skipBlank())
                        {
                            double val = expr();
                            if (skipBlank() && machineState.excutionCode[machineState.wordPtr++] == ')')
                            {
                                return val;
                            }
                        }
                        errorPrint(ERRSTR_SYNTAX_ERROR);
                        return 0;
                    case (KEYWORD)'-':
                        machineState.wordPtr++;
                        // This recurses into calcValue, not expr, so -A+B negates only A.
                        return -calcValue();

                    case KEYWORD.NOT:
                        machineState.wordPtr++;
                        // Bitwise complement of the truncated value: NOT 0 is -1 and NOT -1 is 0,
                        // matching the -1/0 truth values.
                        return ~(int)calcValue();

                    case KEYWORD.RND:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr++] == '(' && skipBlank())
                        {
                            double max = expr();
                            if (skipBlank() && machineState.excutionCode[machineState.wordPtr++] == ')')
                            {
                                // Random.Next excludes the upper bound, so RND(6) gives 0 to 5.
                                // RND(0) gives 0, and a negative limit throws, ending the run with
                                // Runtime Error.
                                return rand.Next(0, (int)max);
                            }
                        }
                        errorPrint(ERRSTR_SYNTAX_ERROR);
                        return 0;

                    case KEYWORD.ABS:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1)
                            {
                                return Math.Abs(Convert.ToDouble(parameters[0]));
                            }
                        }
                        break;

                    case KEYWORD.SGN:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1)
                            {
                                return Math.Sign(Convert.ToDouble(parameters[0]));
                            }
                        }
                        break;

                    case KEYWORD.INT_:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1)
                            {
                                // INT floors, so INT(-2.5) is -3, whereas exprInt truncates toward
                                // zero.
                                return Math.Floor(Convert.ToDouble(parameters[0]));
                            }
                        }
                        break;

                    case KEYWORD.SIN:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1)
                            {
                                // The trigonometric functions work in radians; RADIAN and DEGREE
                                // convert between the two units.
                                return Math.Sin(Convert.ToDouble(parameters[0]));
                            }
                        }
                        break;

                    case KEYWORD.COS:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1)
                            {
                                return Math.Cos(Convert.ToDouble(parameters[0]));
                            }
                        }
                        break;

                    case KEYWORD.TAN:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1)
                            {
                                return Math.Tan(Convert.ToDouble(parameters[0]));
                            }
                        }
                        break;

                    case KEYWORD.ASIN:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1)
                            {
                                return Math.Asin(Convert.ToDouble(parameters[0]));
                            }
                        }
                        break;

                    case KEYWORD.ACOS:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1)
                            {
                                return Math.Acos(Convert.ToDouble(parameters[0]));
                            }
                        }
                        break;

                    case KEYWORD.ATAN:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1)
                            {
                                return Math.Atan(Convert.ToDouble(parameters[0]));
                            }
                        }
                        break;

                    case KEYWORD.SQR:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1)
                            {
                                return Math.Sqrt(Convert.ToDouble(parameters[0]));
                            }
                        }
                        break;

                    case KEYWORD.RADIAN:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1)
                            {
                                return Convert.ToDouble(parameters[0]) * Math.PI / 180.0;
                            }
                        }
                        break;
                    case KEYWORD.DEGREE:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1)
                            {
                                return Convert.ToDouble(parameters[0]) * 180.0 / Math.PI;
                            }
                        }
                        break;

                    case KEYWORD.ASC:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets(true);
                            if (parameters.Length == 1 && (parameters[0] is string))
                            {
                                // Gives the character code of the first character; an empty string
                                // throws and ends with Runtime Error.
                                return (parameters[0] as string)[0];
                            }
                        }
                        break;

                    case KEYWORD.VAL:
                        machineState.wordPtr++;
                        if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                        {
                            var parameters = getParamsBrackets(true);
                            if (parameters.Length == 1 && (parameters[0] is string))
                            {
                                string numstr = (parameters[0] as string);
                                string str = "";

                                // VAL reads a leading number and ignores the rest: VAL("12.5kg")
                                // is 12.5 and VAL("0x1F") is 31. Only digits and '.' are taken, so
                                // a sign or a string with no leading digit leaves nothing to
                                // parse, and the parse throws, ending with Runtime Error.
                                if (numstr.Length >= 2 && numstr.Substring(0, 2).ToLower() == "0x")
                                {
                                    numstr = numstr.Substring(2).ToLower();
                                    foreach (var ch in numstr)
                                    {
                                        if (Char.IsNumber(ch) || ('a' <= ch && ch <= 'f'))
                                        {
                                            str += ch.ToString();
                                            continue;
                                        }
                                        break;
                                    }
                                    return Convert.ToInt32(str, 16);
                                }
                                else
                                {
                                    foreach (var ch in numstr)
                                    {
                                        if (Char.IsNumber(ch) || ch == '.')
                                        {
                                            str += ch.ToString();
                                            continue;
                                        }
                                        break;
                                    }
                                    return double.Parse(str, System.Globalization.CultureInfo.InvariantCulture);
                                }
                            }
                        }
                        break;

                    case KEYWORD.ENVIRONMENT:
                        machineState.wordPtr++;
                        // The selector byte stored by the tokenizer is the word's position in
                        // EnvironmentWord.
                        switch (machineState.excutionCode[machineState.wordPtr++])
                        {
                            case 0:
                                return getConsoleWidth();
                            case 1:
                                return getConsoleHeight();
                            case 2:
                                return getScreenWidth();
                            case 3:
                                return getScreenHeight();
                            case 4:
                                return getGraphicScreen();
                        }
                        return -1;

                    case KEYWORD.ENVIRONMENT_ARRAY:
                        machineState.wordPtr++;
                        // Selector 0, TOUCH.INFO(a, b), returns touchPoint(a, b). Selector 1
                        // returns component 0 to 3 of orientationVector(). Wrong arguments give
                        // -1.
                        switch (machineState.excutionCode[machineState.wordPtr++])
                        {
                            case 0:
                                {
                                    var parameters = getParamsBrackets(true);
                                    if (parameters.Length == 2 && parameters[0] is int && parameters[1] is int)
                                    {
                                        return touchPoint((int)parameters[0], (int)parameters[1]);
                                    }
                                    break;
                                }
                            case 1:
                                {
                                    var parameters = getParamsBrackets(true);
                                    if (parameters.Length == 1 && parameters[0] is int)
                                    {
                                        int no = (int)parameters[0];
                                        var sensor = orientationVector();
                                        switch (no)
                                        {
                                            case 0:
                                                return sensor.x;
                                            case 1:
                                                return sensor.y;
                                            case 2:
                                                return sensor.z;
                                            case 3:
                                                return sensor.w;
                                        }
                                        errorPrint(ERRSTR_MISSING_PARAMETER);
                                    }
                                    break;
                                }
                        }
                        return -1;

                    case KEYWORD.POINT:
                        machineState.wordPtr++;
                        if (skipBlank())
                        {
                            int no = getScreenOption();
                            if (no >= 0)
                            {
                                var parameters = getParamsBrackets();
                                if (parameters.Length == 2 && parameters[0] is int && parameters[1] is int)
                                {
                                    // POINT [screen,](x,y) returns the pixel's color as a 32-bit
                                    // ARGB integer, the layout intToColor splits.
                                    return point(no, new System.Drawing.Point((int)parameters[0], (int)parameters[1])).ToArgb();
                                }
                            }
                        }
                        break;

                    case KEYWORD.KEY_STATE:
                        machineState.wordPtr++;
                        if (skipBlank())
                        {
                            var parameters = getParamsBrackets();
                            if (parameters.Length == 1 && parameters[0] is int)
                            {
                                // A pressed key gives -1, the usual true value, and 0 otherwise.
                                return getKeyState((int)parameters[0]) ? -1 : 0;
                            }
                        }
                        break;

                    default:
                        machineState.wordPtr++;
                        break;
                }
            }
            errorPrint(ERRSTR_SYNTAX_ERROR);
            return 0;
        }

        /// <summary>
        /// Joins string operands with '+'; any other byte ends the expression and is put back. A
        /// failed operand is null, which concatenates as empty text.
        /// </summary>
        private string exprString()
        {
            var result = exprString2nd();
            while (skipBlank())
            {
                if (machineState.excutionCode[machineState.wordPtr++] != '+')
                {
                    machineState.wordPtr--;
                    return result;
                }
                result += exprString2nd();
            }
            return result;
        }

        /// <summary>
        /// Reads one string operand. A numeric token is not converted here and gives null, so
        /// numbers enter strings only through STR or HEX_.
        /// </summary>
        private string exprString2nd()
        {
            switch (machineState.excutionCode[machineState.wordPtr])
            {
                case (byte)KEYWORD.STRING:
                    return getString();

                case (byte)KEYWORD.VARIABLE:
                    return getVariableString();

                case (byte)KEYWORD.VARIABLE_ARRAY:
                    return getVariableStringArray();

                case (byte)KEYWORD.TIME:
                    machineState.wordPtr++;
                    // Current local time as HH:mm:ss. DATE below uses the yyyy/MM/dd pattern.
                    return DateTime.Now.ToString("HH:mm:ss");

                case (byte)KEYWORD.DATE:
                    machineState.wordPtr++;
                    return DateTime.Now.ToString("yyyy/MM/dd");

                case (byte)KEYWORD.INKEY:
                    machineState.wordPtr++;
                    return inkey();

                // CHR$(n) gives the single character with code n, for n 0..255.
                case (byte)KEYWORD.CHR:
                    machineState.wordPtr++;
                    if (skipBlank())
                    {
                        var parameters = getParamsBrackets(true);
                        if (parameters.Length == 1 && parameters[0] is int)
                        {
                            // Casting through uint turns a negative code into a large one, so the
                            // single test code < 256 also rejects negatives.
                            uint code = (uint)(int)parameters[0];
                            if (code < 256)
                            {
                                return ((char)code).ToString();
                            }
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return null;
                        }
                    }
                    errorPrint(ERRSTR_SYNTAX_ERROR);
                    return null;

                case (byte)KEYWORD.LEFT:
                    machineState.wordPtr++;
                    if (skipBlank())
                    {
                        var parameters = getParamsBrackets(true);
                        if (parameters.Length == 2 && parameters[0] is string && parameters[1] is int)
                        {
                            string str = parameters[0] as string;
                            // LEFT(s, n) returns the first n characters, with n clipped to the
                            // length, so LEFT("HELLO", 10) is "HELLO". A negative n prints Missing
                            // parameter.
                            int min = (int)parameters[1];
                            if (min >= 0)
                            {
                                if (min > str.Length)
                                {
                                    min = str.Length;
                                }
                                return str.Substring(0, min);
                            }
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return null;
                        }
                    }
                    errorPrint(ERRSTR_SYNTAX_ERROR);
                    return null;

                case (byte)KEYWORD.MID:
                    machineState.wordPtr++;
                    if (skipBlank())
                    {
                        var parameters = getParamsBrackets(true);
                        if (parameters.Length >= 2 && parameters[0] is string && parameters[1] is int)
                        {
                            string str = parameters[0] as string;
                            // MID(s, start[, len]) counts start from 0: MID("HELLO", 1, 3) is
                            // "ELL". Without len it runs to the end, and a len reaching past the
                            // end is clipped. start must lie inside the string, so an empty string
                            // always fails.
                            int start = (int)parameters[1];
                            int length = str.Length - start;
                            if (parameters.Length >= 3 && parameters[2] is int)
                            {
                                length = (int)parameters[2];
                            }
                            if (start >= 0 && start < str.Length && length >= 0)
                            {
                                if (start + length > str.Length)
                                {
                                    length = str.Length - start;
                                }
                                return str.Substring(start, length);
                            }
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return null;
                        }
                    }
                    errorPrint(ERRSTR_SYNTAX_ERROR);
                    return null;

                case (byte)KEYWORD.RIGHT:
                    machineState.wordPtr++;
                    if (skipBlank())
                    {
                        var parameters = getParamsBrackets(true);
                        if (parameters.Length == 2 && parameters[0] is string && parameters[1] is int)
                        {
                            string str = parameters[0] as string;
                            // RIGHT(s, start) takes the text from zero-based start to the end, not
                            // a count of characters, so RIGHT("HELLO", 3) is "LO".
                            int start = (int)parameters[1];
                            if ((start >= 0 && start < str.Length))
                            {
                                int length = str.Length - start;
                                return str.Substring(start, length);
                            }
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return null;
                        }
                    }
                    errorPrint(ERRSTR_SYNTAX_ERROR);
                    return null;

                case (byte)KEYWORD.STR:
                    machineState.wordPtr++;
                    if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                    {
                        var parameters = getParamsBrackets(true);
                        if (parameters.Length == 1 && parameters[0] is int)
                        {
                            // getParamsBrackets(true) truncates the argument, so STR(2.7) gives
                            // "2". HEX_ below works the same way and gives upper-case digits, 255
                            // as FF.
                            return ((int)parameters[0]).ToString();
                        }
                        errorPrint(ERRSTR_MISSING_PARAMETER);
                    }
                    errorPrint(ERRSTR_SYNTAX_ERROR);
                    return null;

                case (byte)KEYWORD.HEX_:
                    machineState.wordPtr++;
                    if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                    {
                        var parameters = getParamsBrackets(true);
                        if (parameters.Length == 1 && parameters[0] is int)
                        {
                            return ((int)parameters[0]).ToString("X");
                        }
                        errorPrint(ERRSTR_MISSING_PARAMETER);
                    }
                    errorPrint(ERRSTR_SYNTAX_ERROR);
                    return null;

                case (byte)KEYWORD.STRING_:
                    machineState.wordPtr++;
                    if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                    {
                        var parameters = getParamsBrackets(true);
                        if (parameters.Length == 2 && parameters[0] is int && parameters[1] is string)
                        {
                            // STRING_(n, s) repeats s n times: (3, "ab") gives "ababab". A
                            // negative count makes Enumerable.Repeat throw.
                            return (string.Concat(Enumerable.Repeat((string)parameters[1], (int)parameters[0])));
                        }
                        errorPrint(ERRSTR_MISSING_PARAMETER);
                    }
                    errorPrint(ERRSTR_SYNTAX_ERROR);
                    return null;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Produces the object value for an @ variable or element: GLOAD name, GGET
        /// [screen,](x1,y1)-(x2,y2), FOPEN name, mode, SLOAD name, or another @ variable or
        /// element. Load and open failures print an error and return false rather than null.
        /// </summary>
        private object exprExp()
        {
            var key = machineState.excutionCode[machineState.wordPtr++];
            if (key == (int)KEYWORD.GLOAD)
            {
                if (skipBlank())
                {
                    var parameters = getParams();
                    if (parameters.Length == 1 && parameters[0] is string)
                    {
                        var val = gload(parameters[0] as string);
                        if (val == null)
                        {
                            errorPrint(ERRSTR_FAILED_TO_LOAD);
                            return false;
                        }
                        return val;
                    }
                }
            }
            else if (key == (int)KEYWORD.GGET)
            {
                int no = getScreenOption();
                if (no < 0)
                {
                    errorPrint(ERRSTR_SYNTAX_ERROR);
                    return false;
                }
                var parameters = getParamsBrackets(true);
                if (parameters.Length != 2 || !(parameters[0] is int) || !(parameters[1] is int))
                {
                    errorPrint(ERRSTR_MISSING_PARAMETER);
                    return false;
                }
                if (skipBlank())
                {
                    if (machineState.excutionCode[machineState.wordPtr++] == '-' && skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                    {
                        var parameters2 = getParamsBrackets(true);
                        if (parameters2.Length != 2 || !(parameters2[0] is int) || !(parameters2[1] is int))
                        {
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return false;
                        }
                        var p = new System.Drawing.Point((int)parameters[0], (int)parameters[1]);
                        // Both corners are inclusive, so (10,10)-(19,14) captures 10 by 5 pixels.
                        var s = new System.Drawing.Size((int)parameters2[0] - (int)parameters[0] + 1, (int)parameters2[1] - (int)parameters[1] + 1);
                        if (s.Width <= 0 || s.Height <= 0)
                        {
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return true;
                        }
                        return gget(no, p, s);
                    }
                }
            }
            else if (key == (int)KEYWORD.FOPEN)
            {
                if (skipBlank())
                {
                    var parameters = getParams();
                    if (parameters.Length > 1 && parameters[0] is string && parameters[1] is string)
                    {
                        var str = (parameters[1]as string).ToLower();
                        int mode = 0;
                        // Mode 1 for "w" in any case, 0 for anything else.
                        if (str == "w")
                        {
                            mode = 1;
                        }
                        var val = fopen(parameters[0] as string, mode);
                        if (val == null)
                        {
                            errorPrint(ERRSTR_FAILED_TO_LOAD);
                            return false;
                        }
                        return val;
                    }
                }
            }

            if (key == (int)KEYWORD.SLOAD)
            {
                if (skipBlank())
                {
                    var parameters = getParams();
                    if (parameters.Length == 1 && parameters[0] is string)
                    {
                        var val = sload(parameters[0] as string);
                        if (val == null)
                        {
                            errorPrint(ERRSTR_FAILED_TO_LOAD);
                            return false;
                        }
                        return val;
                    }
                }
            }
            else if (key == (int)KEYWORD.VARIABLE)
            {
                int no = machineState.excutionCode[machineState.wordPtr++];
                return machineState.variable[no].val;
            }
            else if (key == (int)KEYWORD.VARIABLE_ARRAY)
            {
                int no = machineState.excutionCode[machineState.wordPtr++];
                if (skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                {
                    var parameters = getParamsBrackets(true);
                    int[] idx = { 0, 0, 0 };
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        if (parameters[i] is int)
                        {
                            idx[i] = (int)parameters[i];
                        }
                        else
                        {
                            errorPrint(ERRSTR_MISSING_PARAMETER);
                            return false;
                        }
                    }
                    // Storage is reversed here too: E@(i,j) reads val[0,j,i], and missing indices
                    // count as 0.
                    return machineState.variableArray[no].val[idx[2], idx[1], idx[0]];
                }
            }


            return null;
        }

        /// <summary>
        /// wordPtr must be on the INT or HEX token. This reads the 4 payload bytes with
        /// BitConverter and leaves wordPtr after them; getFloat below does the same for FLOAT.
        /// </summary>
        private int getInt()
        {
            machineState.wordPtr++;
            int ret = BitConverter.ToInt32(machineState.excutionCode.ToArray(), machineState.wordPtr);
            machineState.wordPtr += 4;
            return ret;
        }

        private float getFloat()
        {
            machineState.wordPtr++;
            float ret = BitConverter.ToSingle(machineState.excutionCode.ToArray(), machineState.wordPtr);
            machineState.wordPtr += 4;
            return ret;
        }

        /// <summary>
        /// Reads a STRING token's UTF-16 text up to the zero terminator, then skips that terminator
        /// and any zero bytes after it.
        /// </summary>
        private string getString()
        {
            List<byte> str = new List<byte>();
            machineState.wordPtr++;
            while (machineState.excutionCode[machineState.wordPtr] != 0)
            {
                str.Add(machineState.excutionCode[machineState.wordPtr++]);
                str.Add(machineState.excutionCode[machineState.wordPtr++]);
            }
            while (machineState.wordPtr < machineState.excutionCode.Count && machineState.excutionCode[machineState.wordPtr] == 0x00)
            {
                machineState.wordPtr++;

            }
            return Encoding.Unicode.GetString(str.ToArray());
        }

        /// <summary>
        /// Same decoding for a LABEL token at wordPtr. It returns null without consuming anything
        /// when wordPtr is not on a label.
        /// </summary>
        private string getLabel()
        {
            if (machineState.wordPtr < machineState.excutionCode.Count && machineState.excutionCode[machineState.wordPtr] == (int)KEYWORD.LABEL)
            {
                machineState.wordPtr++;
                var str = new List<byte>();
                while (machineState.excutionCode[machineState.wordPtr] != 0)
                {
                    str.Add(machineState.excutionCode[machineState.wordPtr++]);
                    str.Add(machineState.excutionCode[machineState.wordPtr++]);
                }
                while (machineState.wordPtr < machineState.excutionCode.Count && machineState.excutionCode[machineState.wordPtr] == 0x00)
                {
                    machineState.wordPtr++;
                }
                return Encoding.Unicode.GetString(str.ToArray());
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Used for INT variables: the object getVariableExp returns is converted to int on every
        /// read.
        /// </summary>
        private int getVariableInt()
        {
            return Convert.ToInt32(getVariableExp());
        }

        private int getVariableIntArray()
        {
            return Convert.ToInt32(getVariableExpArray());
        }

        private double getVariableFloat()
        {
            return Convert.ToDouble(getVariableExp());
        }

        private double getVariableFloatArray()
        {
            return Convert.ToDouble(getVariableExpArray());
        }

        private string getVariableString()
        {
            return getVariableExp() as string;
        }

        private string getVariableStringArray()
        {
            return getVariableExpArray() as string;
        }

        /// <summary>
        /// Consumes the token and its index. It returns the stored object, or for an unassigned
        /// slot 0, 0.0 or "" by type. An unassigned @ variable, or an index past the table, gives
        /// null.
        /// </summary>
        private object getVariableExp()
        {
            machineState.wordPtr++;
            int no = machineState.excutionCode[machineState.wordPtr++];
            if (no < machineState.variable.Count)
            {
                if (machineState.variable[no].val != null)
                {
                    return machineState.variable[no].val;
                }
                switch (machineState.variable[no].type)
                {
                    case DEF_TYPE.INT:
                        return 0;
                    case DEF_TYPE.FLOAT:
                        return 0.0;
                    case DEF_TYPE.STR:
                        return "";
                    default:
                        break;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads an element, checking the number of indices against dim and each index against its
        /// reversed dimension. Unassigned elements read as 0, 0.0 or "" by type, and any mismatch
        /// prints Out of range and returns null.
        /// </summary>
        private object getVariableExpArray()
        {
            machineState.wordPtr++;
            int no = machineState.excutionCode[machineState.wordPtr++];
            if (no < machineState.variableArray.Count && skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
            {
                var parameters = getParamsBrackets(true);
                if (parameters != null && parameters.Length == machineState.variableArray[no].dim)
                {
                    var val = machineState.variableArray[no].val;
                    switch (parameters.Length)
                    {
                        case 1:
                            if (parameters[0] is int)
                            {
                                int idx0 = (int)parameters[0];
                                if (0 <= idx0 && idx0 < val.GetLength(2))
                                {
                                    if (val[0, 0, idx0] != null)
                                    {
                                        return val[0, 0, idx0];
                                    }
                                    switch (machineState.variableArray[no].type)
                                    {
                                        case DEF_TYPE.INT:
                                            return 0;
                                        case DEF_TYPE.FLOAT:
                                            return 0.0;
                                        case DEF_TYPE.STR:
                                            return "";
                                        default:
                                            return null;
                                    }
                                }
                            }
                            break;

                        case 2:
                            if (parameters[0] is int && parameters[1] is int)
                            {
                                int idx0 = (int)parameters[0];
                                int idx1 = (int)parameters[1];

                                if (0 <= idx0 && idx0 < val.GetLength(2) && 0 <= idx1 && idx1 < val.GetLength(1))
                                {
                                    if (val[0, idx1, idx0] != null)
                                    {
                                        return val[0, idx1, idx0];
                                    }
                                    switch (machineState.variableArray[no].type)
                                    {
                                        case DEF_TYPE.INT:
                                            return 0;
                                        case DEF_TYPE.FLOAT:
                                            return 0.0;
                                        case DEF_TYPE.STR:
                                            return "";
                                        default:
                                            return null;
                                    }
                                }
                            }
                            break;

                        case 3:
                            if (parameters[0] is int && parameters[1] is int && parameters[2] is int)
                            {
                                int idx0 = (int)parameters[0];
                                int idx1 = (int)parameters[1];
                                int idx2 = (int)parameters[2];
                                if (0 <= idx0 && idx0 < val.GetLength(2) && 0 <= idx1 && idx1 < val.GetLength(1) && 0 <= idx2 && idx2 < val.GetLength(0))
                                {
                                    if (val[idx2, idx1, idx0] != null)
                                    {
                                        return val[idx2, idx1, idx0];
                                    }

                                    switch (machineState.variableArray[no].type)
                                    {
                                        case DEF_TYPE.INT:
                                            return 0;
                                        case DEF_TYPE.FLOAT:
                                            return 0.0;
                                        case DEF_TYPE.STR:
                                            return "";
                                        default:
                                            return null;
                                    }
                                }
                            }
                            break;
                    }
                }
                errorPrint(ERRSTR_OUT_OF_RANGE);
            }
            return null;
        }

        /// <summary>
        /// Writes val into the variable or element whose token starts at wordPtr, converting by
        /// declared type, and leaves wordPtr after the target. Convert.ToInt32 rounds to nearest
        /// with ties to even, so storing 2.5 into an INT gives 2 and 3.5 gives 4, while exprInt
        /// truncates. A STR target stores null for a non-string value, and a bad array index prints
        /// Out of range.
        /// </summary>
        private void setValue(object val)
        {
            int no;

            byte code = machineState.excutionCode[machineState.wordPtr++];
            no = machineState.excutionCode[machineState.wordPtr++];

            if (code == (int)KEYWORD.VARIABLE)
            {
                // A scalar index outside the table is ignored without a message.
                if (no >= machineState.variable.Count)
                {
                    return;
                }
                switch (machineState.variable[no].type)
                {
                    case DEF_TYPE.INT:
                        machineState.variable[no].val = Convert.ToInt32(val);
                        break;

                    case DEF_TYPE.FLOAT:
                        machineState.variable[no].val = Convert.ToDouble(val);
                        break;

                    case DEF_TYPE.STR:
                        machineState.variable[no].val = val as string;
                        break;

                    case DEF_TYPE.EXP:
                        machineState.variable[no].val = val;
                        break;
                }
            }
            else if (code == (int)KEYWORD.VARIABLE_ARRAY)
            {
                if (no < machineState.variableArray.Count && skipBlank() && machineState.excutionCode[machineState.wordPtr] == '(')
                {
                    var parameters = getParamsBrackets(true);
                    if (parameters != null && parameters.Length == machineState.variableArray[no].dim)
                    {
                        var mval = machineState.variableArray[no].val;
                        switch (parameters.Length)
                        {
                            case 1:
                                if (parameters[0] is int)
                                {
                                    int idx0 = (int)parameters[0];
                                    if (0 <= idx0 && idx0 < mval.GetLength(2))
                                    {
                                        switch (machineState.variableArray[no].type)
                                        {
                                            case DEF_TYPE.INT:
                                                mval[0, 0, idx0] = Convert.ToInt32(val);
                                                break;

                                            case DEF_TYPE.FLOAT:
                                                mval[0, 0, idx0] = Convert.ToDouble(val);
                                                break;

                                            case DEF_TYPE.STR:
                                                mval[0, 0, idx0] = val as string;
                                                break;

                                            case DEF_TYPE.EXP:
                                                mval[0, 0, idx0] = val;
                                                break;
                                        }
                                        return;
                                    }
                                }
                                break;

                            case 2:
                                if (parameters[0] is int && parameters[1] is int)
                                {
                                    int idx0 = (int)parameters[0];
                                    int idx1 = (int)parameters[1];
                                    if (0 <= idx0 && idx0 < mval.GetLength(2) && 0 <= idx1 && idx1 < mval.GetLength(1))
                                    {
                                        switch (machineState.variableArray[no].type)
                                        {
                                            case DEF_TYPE.INT:
                                                mval[0, idx1, idx0] = Convert.ToInt32(val);
                                                break;

                                            case DEF_TYPE.FLOAT:
                                                mval[0, idx1, idx0] = Convert.ToDouble(val);
                                                break;

                                            case DEF_TYPE.STR:
                                                mval[0, idx1, idx0] = val as string;
                                                break;

                                            case DEF_TYPE.EXP:
                                                mval[0, idx1, idx0] = val;
                                                break;
                                        }
                                        return;
                                    }
                                }
                                break;

                            case 3:
                                if (parameters[0] is int && parameters[1] is int && parameters[2] is int)
                                {
                                    int idx0 = (int)parameters[0];
                                    int idx1 = (int)parameters[1];
                                    int idx2 = (int)parameters[2];
                                    if (0 <= idx0 && idx0 < mval.GetLength(2) && 0 <= idx1 && idx1 < mval.GetLength(1) && 0 <= idx2 && idx2 < mval.GetLength(0))
                                    {
                                        switch (machineState.variableArray[no].type)
                                        {
                                            case DEF_TYPE.INT:
                                                mval[idx2, idx1, idx0] = Convert.ToInt32(val);
                                                break;

                                            case DEF_TYPE.FLOAT:
                                                mval[idx2, idx1, idx0] = Convert.ToDouble(val);
                                                break;

                                            case DEF_TYPE.STR:
                                                mval[idx2, idx1, idx0] = val as string;
                                                break;

                                            case DEF_TYPE.EXP:
                                                mval[idx2, idx1, idx0] = val;
                                                break;
                                        }
                                        return;
                                    }
                                }
                                break;
                        }
                    }
                    errorPrint(ERRSTR_OUT_OF_RANGE);
                }
            }
        }

        /// <summary>
        /// Moves the DATA cursor byte by byte, line after line, to just past the next DATA token
        /// byte. If none remains, readLine ends equal to the line count, which read() reports as
        /// Out of data.
        /// </summary>
        private void seachReadData()
        {
            while (machineState.readLine < machineState.code.Count)
            {
                var code = machineState.code[machineState.readLine].code;
                if (machineState.readPtr < code.Count)
                {
                    if (code[machineState.readPtr++] == (int)KEYWORD.DATA)
                    {
                        break;
                    }
                }
                else
                {
                    machineState.readPtr = 0;
                    machineState.readLine++;
                }
            }
        }

        /// <summary>
        /// Returns the next DATA item as an int, float or string, using wordPtr and excutionCode as
        /// scratch, so callers restore them. Blanks and separating commas are skipped, ':' ends the
        /// DATA statement and the search moves on, and the end of a line continues the search on
        /// later lines. An empty item between two commas reads as 0, so DATA 1,,2 gives 1, 0 and 2.
        /// Only literal tokens count as items, so -5, tokenized as '-' then a number, stops with
        /// Syntax Error.
        /// </summary>
        private object read()
        {
            object ret = null;
            while (machineState.readLine < machineState.code.Count)
            {
                machineState.excutionCode = machineState.code[machineState.readLine].code;
                if (machineState.excutionCode.Count <= machineState.readPtr)
                {
                    seachReadData();
                }
                else
                {
                    switch (machineState.excutionCode[machineState.readPtr])
                    {
                        case (byte)'\t':
                        case (byte)' ':
                            machineState.readPtr++;
                            break;

                        case (byte)KEYWORD.INT:
                        case (byte)KEYWORD.HEX:
                            machineState.wordPtr = machineState.readPtr;
                            ret = getInt();
                            machineState.readPtr = machineState.wordPtr;
                            return ret;

                        case (byte)KEYWORD.FLOAT:
                            machineState.wordPtr = machineState.readPtr;
                            ret = getFloat();
                            machineState.readPtr = machineState.wordPtr;
                            return ret;

                        case (byte)KEYWORD.STRING:
                            machineState.wordPtr = machineState.readPtr;
                            ret = getString();
                            machineState.readPtr = machineState.wordPtr;
                            return ret;

                        case (byte)',':
                            machineState.readPtr++;
                            if (machineState.readPtr < machineState.excutionCode.Count && machineState.excutionCode[machineState.readPtr] == ',')
                            {
                                return 0;
                            }
                            break;

                        case (byte)':':
                            seachReadData();
                            machineState.excutionCode = machineState.code[machineState.readLine].code;
                            break;

                        default:
                            errorPrint(ERRSTR_SYNTAX_ERROR);
                            return ret;
                    }
                }
            }
            errorPrint(ERRSTR_OUT_OF_DATA);
            return ret;
        }

        /// <summary>
        /// Turns one source line into its byte image. Blanks are kept, and numbers become INT,
        /// FLOAT or HEX tokens with 4 payload bytes. Quoted text and labels become STRING or LABEL
        /// tokens with UTF-16 text and a zero terminator, keywords become single bytes, names
        /// become ENVIRONMENT or variable tokens with a one-byte index, and other characters are
        /// stored as their own byte. Variables are created here, so tokenizing can grow the tables
        /// even for lines never run. An unclosed quote prints Syntax Error and yields an empty
        /// image.
        /// </summary>
        private List<byte> convertInternalCode(string src)
        {
            List<byte> image = new List<byte>();
            int ptr = 0;
            while (ptr < src.Length)
            {
                char ch = src[ptr];
                if (ch == ' ' || ch == '\t')
                {
                    image.Add((byte)ch);
                    ptr++;
                }
                else if (ch == '*' && checkLabel(image))
                {
                    var str = src[ptr++].ToString();
                    for (; ptr < src.Length; ptr++)
                    {
                        ch = src[ptr];
                        if ((Char.IsDigit(ch) || Char.IsLetter(ch) || ch == '_'))
                        {
                            str += ch.ToString();
                            continue;
                        }
                        break;
                    }
                    image.Add((byte)KEYWORD.LABEL);
                    foreach (var val in Encoding.Unicode.GetBytes(str))
                    {
                        image.Add(val);
                    }
                    image.Add(0x00);
                }
                else if (ptr + 2 < src.Length && src.Substring(ptr, 2) == "0x")
                {
                    string str = "";
                    ptr += 2;
                    for (; ptr < src.Length; ptr++)
                    {
                        ch = src[ptr];
                        if (Char.IsDigit(ch) || Char.IsLetter(ch))
                        {
                            str += ch.ToString();
                            continue;
                        }
                        break;
                    }
                    image.Add((byte)KEYWORD.HEX);
                    int len = Math.Min(str.Length, 8);
                    foreach (var val in BitConverter.GetBytes(Convert.ToUInt32(str.Substring(0, len), 16)))
                    {
                        image.Add(val);
                    }
                }
                else if (Char.IsDigit(ch))
                {
                    string num = "";
                    bool eflag = false;
                    while (ptr < src.Length)
                    {
                        ch = src[ptr];
                        if (Char.IsDigit(ch) || ch == '.')
                        {
                            num += ch.ToString();
                            ptr++;
                        }
                        else if (Char.ToLower(ch) == 'e' && ptr < (src.Length - 1) && (src[ptr + 1] == '+' || src[ptr + 1] == '-'))
                        {
                            num += src[ptr++].ToString();
                            num += src[ptr++].ToString();
                            eflag = true;
                        }
                        else
                        {
                            break;
                        }
                    }
                    byte[] val;
                    // A '.' or an exponent makes a 4-byte float; otherwise the text becomes an
                    // int, falling back to float when int.Parse fails, so 3000000000 is stored as
                    // a float. A malformed float such as 1.2.3 prints Syntax Error and stores zero
                    // bytes after the FLOAT token.
                    if (eflag || num.Contains('.'))
                    {
                        try
                        {
                            image.Add((byte)KEYWORD.FLOAT);
                            val = BitConverter.GetBytes(float.Parse(num, System.Globalization.CultureInfo.InvariantCulture));
                        }
                        catch (Exception)
                        {
                            errorPrint(ERRSTR_SYNTAX_ERROR);
                            val = BitConverter.GetBytes(0);
                        }
                    }
                    else
                    {
                        try
                        {
                            val = BitConverter.GetBytes(int.Parse(num));
                            image.Add((byte)KEYWORD.INT);
                        }
                        catch (Exception)
                        {
                            image.Add((byte)KEYWORD.FLOAT);
                            num += ".0";
                            val = BitConverter.GetBytes(float.Parse(num, System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                    foreach (var c in val)
                    {
                        image.Add(c);
                    }
                }
                else if (ch == '"')
                {
                    bool flag = false;
                    string str = "";
                    ptr++;
                    for (; ptr < src.Length; ptr++)
                    {
                        ch = src[ptr];
                        if (ch == '"')
                        {
                            image.Add((byte)KEYWORD.STRING);
                            foreach (var val in Encoding.Unicode.GetBytes(str))
                            {
                                image.Add(val);
                            }
                            image.Add(0x00);
                            ptr++;
                            flag = true;
                            break;
                        }
                        str += ch.ToString();
                    }
                    if (!flag)
                    {
                        errorPrint(ERRSTR_SYNTAX_ERROR);
                        return new List<byte>();
                    }
                }
                else if (ch == '?')
                {
                    // '?' is shorthand for PRINT.
                    image.Add((byte)KEYWORD.PRINT);
                    ptr++;
                }
                else if (ch == '\'')
                {
                    // A ' starts a comment: the rest of the source line is stored as UTF-16 after
                    // the quote byte, and tokenizing stops.
                    image.Add((byte)ch);
                    ptr++;
                    foreach (var val in Encoding.Unicode.GetBytes(src.Substring(ptr)))
                    {
                        image.Add(val);
                    }
                    break;
                }
                else if (Char.IsLetter(ch))
                {
                    string str = "";
                    for (; ptr < src.Length; ptr++)
                    {
                        ch = src[ptr];
                        // Names may contain '.', so CONSOLE.WIDTH is one word, and may end in a
                        // type mark. The whole word must match a keyword, so PRINTX is a variable,
                        // not PRINT X.
                        if ((Char.IsLetter(ch) || Char.IsDigit(ch) || ch == '_' || ch == '.' || ch == '$' || ch == '!' || ch == '%' || ch == '@'))
                        {
                            str += ch.ToString();
                            continue;
                        }
                        break;
                    }
                    int enIdx = checkEnvironmentWord(str);
                    int avIdx = checkEnvironmentArrayWord(str);
                    if (enIdx >= 0)
                    {
                        image.Add((byte)KEYWORD.ENVIRONMENT);
                        image.Add((byte)enIdx);
                        continue;
                    }
                    else if (avIdx >= 0)
                    {
                        image.Add((byte)KEYWORD.ENVIRONMENT_ARRAY);
                        image.Add((byte)avIdx);
                        continue;
                    }

                    KEYWORD keyword = checkReservedWord(str);
                    if (keyword > 0)
                    {
                        image.Add((byte)keyword);
                        if (keyword == KEYWORD.REM)
                        {
                            // REM keeps the rest of the line as unparsed UTF-16 text.
                            foreach (var val in Encoding.Unicode.GetBytes(src.Substring(ptr)))
                            {
                                image.Add(val);
                            }
                            break;
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // Type comes from the last character: '$' STR, '%' INT, '@' EXP, otherwise
                    // FLOAT. The mark is part of the name, so A$ and A are different variables.
                    var type = DEF_TYPE.FLOAT;
                    char dataType = str[str.Length - 1];
                    if (dataType == '$')
                    {
                        type = DEF_TYPE.STR;
                    }
                    else if (dataType == '%')
                    {
                        type = DEF_TYPE.INT;
                    }
                    else if (dataType == '@')
                    {
                        type = DEF_TYPE.EXP;
                    }
                    int p = ptr;
                    for (; p < src.Length; p++)
                    {
                        if (!(src[p] == ' ' || src[p] == '\t'))
                        {
                            break;
                        }
                    }
                    // A name followed by '(' after optional blanks is an array. Arrays live in a
                    // table apart from scalars, so A and A(1) are different variables.
                    if (p < src.Length && src[p] == '(')
                    {
                        int move = checkEnvironmentArrayWord(str);
                        if (move >= 0)
                        {
                            image.Add((byte)KEYWORD.ENVIRONMENT_ARRAY);
                            image.Add((byte)move);
                        }
                        else
                        {
                            // Names match case-insensitively, so abc and ABC share a slot. A new
                            // name gets the next index while fewer than STACK_SIZE exist;
                            // otherwise Variable Over is printed and no token is stored.
                            int i = machineState.variableArray.FindIndex(s => s.name.Equals(str, StringComparison.OrdinalIgnoreCase));
                            if (i < 0 && machineState.variableArray.Count < STACK_SIZE)
                            {
                                i = machineState.variableArray.Count;
                                machineState.variableArray.Add(new VARIABLE_ARRAY(str, type));
                            }
                            if (i >= 0)
                            {
                                image.Add((byte)KEYWORD.VARIABLE_ARRAY);
                                image.Add((byte)i);
                            }
                            else
                            {
                                errorPrint(ERRSTR_VARIABLE_OVER);
                            }
                        }
                    }
                    else
                    {
                        int move = checkEnvironmentWord(str);
                        if (move >= 0)
                        {
                            image.Add((byte)KEYWORD.ENVIRONMENT);
                            image.Add((byte)move);
                        }
                        else
                        {
                            int i = machineState.variable.FindIndex(s => s.name.Equals(str, StringComparison.OrdinalIgnoreCase));
                            if (i < 0 && machineState.variable.Count < STACK_SIZE)
                            {
                                i = machineState.variable.Count;
                                machineState.variable.Add(new VARIABLE(str, type));
                            }
                            if (i >= 0)
                            {
                                image.Add((byte)KEYWORD.VARIABLE);
                                image.Add((byte)i);
                            }
                            else
                            {
                                errorPrint(ERRSTR_VARIABLE_OVER);
                            }
                        }
                    }
                }
                else
                {
                    image.Add((byte)ch);
                    ptr++;
                }
            }
            return image;
        }

        /// <summary>
        /// Rebuilds source text from a byte image, the reverse of convertInternalCode, for LIST.
        /// Numbers are printed from their payloads, HEX in lower case after 0x, and a float such as
        /// 1e+3 lists back as 1000. Text and labels are decoded, variables and environment words
        /// become their names, and keywords their text. Blank layout survives because blanks are
        /// stored as bytes, and variable names appear as first spelled, since lookup ignores case.
        /// </summary>
        internal string getSourceString(List<byte> code)
        {
            string str = "";
            byte[] buff = code.ToArray();
            for (int i = 0; i < buff.Length; i++)
            {
                switch (buff[i])
                {
                    case 0x09:
                    case 0x20:
                        str += ((char)buff[i]).ToString();
                        continue;

                    case (byte)KEYWORD.LABEL:
                        {
                            i++;
                            var temp = new List<byte>();
                            while (code[i] != 0)
                            {
                                temp.Add(code[i++]);
                                temp.Add(code[i++]);
                            }
                            str += Encoding.Unicode.GetString(temp.ToArray());
                            continue;
                        }
                    case (byte)KEYWORD.INT:
                        str += BitConverter.ToInt32(buff, i + 1).ToString();
                        i += 4;
                        continue;

                    case (byte)KEYWORD.HEX:
                        str += "0x" + BitConverter.ToInt32(buff, i + 1).ToString("x");
                        i += 4;
                        continue;

                    case (byte)KEYWORD.FLOAT:
                        {
                            str += BitConverter.ToSingle(buff, i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                            i += 4;
                            continue;
                        }
                    case (byte)KEYWORD.STRING:
                        {
                            var temp = new List<byte>();
                            i++;
                            while (buff[i] != 0)
                            {
                                temp.Add(buff[i++]);
                                temp.Add(buff[i]);
                                i++;
                            }
                            str += "\"" + Encoding.Unicode.GetString(temp.ToArray()) + "\"";
                            continue;
                        }
                    case (byte)KEYWORD.VARIABLE:
                        i++;
                        str += machineState.variable[buff[i]].name;
                        continue;

                    case (byte)KEYWORD.VARIABLE_ARRAY:
                        i++;
                        str += machineState.variableArray[buff[i]].name;
                        continue;

                    case (byte)'\'':
                        str += "\'";
                        i++;
                        str += Encoding.Unicode.GetString(code.GetRange(i, code.Count - i).ToArray());
                        i += (code.Count - i);
                        continue;

                    case (byte)KEYWORD.ENVIRONMENT:
                        i++;
                        str += EnvironmentWord[buff[i]];
                        continue;

                    case (byte)KEYWORD.ENVIRONMENT_ARRAY:
                        i++;
                        str += EnvironmentArrayWord[buff[i]];
                        continue;

                    default:
                        if (code[i] >= 0x80)
                        {
                            string temp = getReservedWord((KEYWORD)buff[i]);
                            if (temp != null)
                            {
                                str += temp;
                            }
                            if(code[i] == (int)KEYWORD.REM)
                            {
                                i++;
                                str += Encoding.Unicode.GetString(code.GetRange(i, code.Count - i).ToArray());
                                i += (code.Count - i);
                            }
                        }
                        else
                        {
                            str += ((char)buff[i]).ToString();
                        }
                        break;
                }
            }
            return str;
        }

        /// <summary>
        /// Entry point for one typed or loaded line. Text starting with a digit is a program line:
        /// the number is read, the rest tokenized and stored in line order, replacing any line with
        /// the same number, and a number alone deletes that line. Any other text is tokenized as a
        /// direct command, which later stepExecution calls run from its first byte.
        /// </summary>
        public void analysis(string command)
        {
            if (command == null)
            {
                return;
            }
            command = command.Trim(new char[] { ' ', '\t' });
            if (command.Length <= 0)
            {
                return;
            }

            if (Char.IsDigit(command[0]))
            {
                CODE code = new CODE();
                string numStr = "";
                int idx = 0;
                while (idx < command.Length && Char.IsDigit(command[idx]))
                {
                    numStr += command[idx];
                    idx++;
                }
                // Line numbers run up to 65535.
                ushort line;
                if (!ushort.TryParse(numStr, out line))
                {
                    errorPrint(ERRSTR_OUT_OF_RANGE);
                    return;
                }
                if (command.Length > idx)
                {
                    // Trim leaves a non-blank character at the end, so this loop stops inside the
                    // string.
                    while (command[idx] == ' ' || command[idx] == '\t')
                    {
                        idx++;
                    }
                    code.line = line;
                    code.code = convertInternalCode(command.Remove(0, command.IndexOf(command.Substring(idx))));
                    // Insertion keeps code sorted: an equal number is replaced, a new line goes in
                    // front of the first higher number, and otherwise it is appended.
                    for (int i = 0; i < machineState.code.Count; i++)
                    {
                        if (machineState.code[i].line == line)
                        {
                            machineState.code[i] = code;
                            return;
                        }
                        else if (machineState.code[i].line > line)
                        {
                            machineState.code.Insert(i, code);
                            return;
                        }
                    }
                    machineState.code.Add(code);
                    return;
                }
                else
                {
                    for (int i = 0; i < machineState.code.Count; i++)
                    {
                        if (machineState.code[i].line >= line)
                        {
                            if (machineState.code[i].line == line)
                            {
                                machineState.code.RemoveAt(i);
                            }
                            return;
                        }
                    }
                    return;
                }
            }
            else
            {
                machineState.excutionCode = convertInternalCode(command);
                // An empty image, as after an unclosed quote, leaves the mode unchanged.
                if (machineState.excutionCode.Count > 0)
                {
                    machineState.stateMode = STATE_MODE.DIRECT;
                    // Resets positions, the stack and the DATA cursor, as RUN does.
                    initializeRuntime();
                }
            }
        }

        public STATE_MODE getState()
        {
            return machineState.stateMode;
        }

        public int getCodeLines()
        {
            return machineState.code.Count;
        }

        /// <summary>
        /// line is an index into the sorted program, not a line number.
        /// </summary>
        public CODE getCode(int line)
        {
            return machineState.code[line];
        }
    }
}
