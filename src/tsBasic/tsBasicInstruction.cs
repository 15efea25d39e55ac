/*
 * Maps each reserved word of this BASIC dialect to a numeric code and to its lowercase spelling.
 * The KEYWORD enum gives the codes: values under 128 for literal and variable kinds, and values
 * from 128 up for commands, functions, operators and clause words. tsBasicInstruction keeps one
 * dictionary per letter in its keywords array, so index 0 is a and index 25 is z. Letters with no
 * words (b, j, q, u, y, z) get an empty dictionary. Each instance builds its own copies of the
 * static tables, so changing an instance's keywords leaves the statics untouched. Every member
 * from 128 up has exactly one spelling, filed under its first letter, and "splay" is a prefix of
 * "splaying".
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace tsBasic
{
	// INSTクラス
	class tsBasicInstruction
	{
		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// メンバ変数
		protected Dictionary<KEYWORD, string>[] keywords = {
			new Dictionary<KEYWORD, string>(keywordsA), new Dictionary<KEYWORD, string>(keywordsNull), new Dictionary<KEYWORD, string>(keywordsC), new Dictionary<KEYWORD, string>(keywordsD), new Dictionary<KEYWORD, string>(keywordsE), new Dictionary<KEYWORD, string>(keywordsF), new Dictionary<KEYWORD, string>(keywordsG), new Dictionary<KEYWORD, string>(keywordsH), new Dictionary<KEYWORD, string>(keywordsI), new Dictionary<KEYWORD, string>(keywordsNull), new Dictionary<KEYWORD, string>(keywordsK),
			new Dictionary<KEYWORD, string>(keywordsL), new Dictionary<KEYWORD, string>(keywordsM), new Dictionary<KEYWORD, string>(keywordsN), new Dictionary<KEYWORD, string>(keywordsO), new Dictionary<KEYWORD, string>(keywordsP), new Dictionary<KEYWORD, string>(keywordsNull), new Dictionary<KEYWORD, string>(keywordsR), new Dictionary<KEYWORD, string>(keywordsS), new Dictionary<KEYWORD, string>(keywordsT), new Dictionary<KEYWORD, string>(keywordsNull), new Dictionary<KEYWORD, string>(keywordsV),
			new Dictionary<KEYWORD, string>(keywordsW), new Dictionary<KEYWORD, string>(keywordsX), new Dictionary<KEYWORD, string>(keywordsNull), new Dictionary<KEYWORD, string>(keywordsNull)
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// コンストラクタ
		public tsBasicInstruction() { /* none */ }

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// 定義 
		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		//  キーワード
		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// A
		protected static Dictionary<KEYWORD, string> keywordsA = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.ABS, "abs" }, { KEYWORD.ASC, "asc" }, { KEYWORD.AND, "and" }, { KEYWORD.ASIN, "asin" }, { KEYWORD.ACOS, "acos" }, { KEYWORD.ATAN, "atan" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// C
		protected static Dictionary<KEYWORD, string> keywordsC = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.CLS, "cls" }, { KEYWORD.CHR, "chr$" }, { KEYWORD.CIRCLE, "circle" }, { KEYWORD.COS, "cos" }, { KEYWORD.CHDIR, "chdir" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// D
		protected static Dictionary<KEYWORD, string> keywordsD = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.DIM, "dim" }, { KEYWORD.DATE, "date$" }, { KEYWORD.DEGREE, "degree" }, { KEYWORD.DATA, "data" }, { KEYWORD.DEFINT, "defint" }, { KEYWORD.DEFSNG, "defsng" }, { KEYWORD.DEFSTR, "defstr" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// E
		protected static Dictionary<KEYWORD, string> keywordsE = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.ELSE, "else" }, { KEYWORD.END, "end" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// F
		static Dictionary<KEYWORD, string> keywordsF = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.FILES, "files" }, { KEYWORD.FOR, "for" }, { KEYWORD.FCLOSE, "fclose" }, { KEYWORD.FOPEN, "fopen" }, { KEYWORD.FREAD, "fread" }, { KEYWORD.FWRITE, "fwrite" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// G
		static Dictionary<KEYWORD, string> keywordsG = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.GOTO, "goto" }, { KEYWORD.GOSUB, "gosub" }, { KEYWORD.GCLS, "gcls" },
			{ KEYWORD.GPUT, "gput" }, { KEYWORD.GGET, "gget" }, { KEYWORD.GLOAD, "gload" }, { KEYWORD.GSAVE, "gsave" }, { KEYWORD.GREAD, "gread" }, { KEYWORD.GRECT, "grect" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// H
		static Dictionary<KEYWORD, string> keywordsH = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.HEX_, "hex$" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// I
		static Dictionary<KEYWORD, string> keywordsI = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.IF, "if" }, { KEYWORD.INKEY, "inkey$" }, { KEYWORD.INPUT, "input" }, { KEYWORD.INT_, "int" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// K
		static Dictionary<KEYWORD, string> keywordsK = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.KEY_STATE, "key_state" }, { KEYWORD.KILL, "kill" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// L
		static Dictionary<KEYWORD, string> keywordsL = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.LEFT, "left$" }, { KEYWORD.LIST, "list" }, { KEYWORD.LOAD, "load" }, { KEYWORD.LOCATE, "locate" }, { KEYWORD.LINE, "line" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// M
		static Dictionary<KEYWORD, string> keywordsM = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.MID, "mid$" }, { KEYWORD.MOD, "mod" }, { KEYWORD.MKDIR, "mkdir" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// N
		static Dictionary<KEYWORD, string> keywordsN = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.NEW, "new" }, { KEYWORD.NEXT, "next" }, { KEYWORD.NOT, "not" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// O
		static Dictionary<KEYWORD, string> keywordsO = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.ON, "on" }, { KEYWORD.OR, "or" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// P
		static Dictionary<KEYWORD, string> keywordsP = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.PRINT, "print" }, { KEYWORD.PAINT, "paint" }, { KEYWORD.PSET, "pset" }, { KEYWORD.POINT, "point" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// R
		protected static Dictionary<KEYWORD, string> keywordsR = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.REM, "rem" }, { KEYWORD.RENUM, "renum" }, { KEYWORD.RETURN, "return" }, { KEYWORD.RIGHT, "right$" }, { KEYWORD.RND, "rnd" }, { KEYWORD.RUN, "run" }, { KEYWORD.RANDOMIZE, "randomize" }, { KEYWORD.RADIAN, "radian" }, { KEYWORD.READ, "read" }, { KEYWORD.RESTORE, "restore" }, { KEYWORD.ROLL, "roll" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// S
		static Dictionary<KEYWORD, string> keywordsS = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.SAVE, "save" }, { KEYWORD.SCREEN, "screen" }, { KEYWORD.STEP, "step" }, { KEYWORD.SIN, "sin" }, { KEYWORD.SQR, "sqr" }, { KEYWORD.STR, "str$" }, { KEYWORD.SGN, "sgn" }, { KEYWORD.STRING_, "string$" }, { KEYWORD.SWAIT, "swait" }, { KEYWORD.SPUT, "sput" }, { KEYWORD.SCLS, "scls" }, { KEYWORD.SLOAD, "sload" }, { KEYWORD.SPLAY, "splay" }, { KEYWORD.SSTOP, "sstop" }, { KEYWORD.SVOLUME, "svolume" }, { KEYWORD.SPLAYING, "splaying" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// T
		static Dictionary<KEYWORD, string> keywordsT = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.THEN, "then" }, { KEYWORD.TO, "to" }, { KEYWORD.TIME, "time$" }, { KEYWORD.TAN, "tan" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// V
		static Dictionary<KEYWORD, string> keywordsV = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.VAL, "val" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// W
		static Dictionary<KEYWORD, string> keywordsW = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.WAIT, "wait" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		// X
		static Dictionary<KEYWORD, string> keywordsX = new Dictionary<KEYWORD, string>() {
			{ KEYWORD.XOR, "xor" }
		};

		//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
		static Dictionary<KEYWORD, string> keywordsNull = new Dictionary<KEYWORD, string>() {
		};
	};

	//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
	// 定義
	//-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----*-----
	// 予約語
	enum KEYWORD : int
	{
		// データタイプ
		INT = 1, HEX, FLOAT, STRING, VARIABLE = 10, VARIABLE_ARRAY, ENVIRONMENT, ENVIRONMENT_ARRAY,
		/// <summary>
		/// Kind codes sit below 128: 1 to 4 for literal kinds and 10 to 13 for variable and
		/// environment kinds, with 5 to 9 left free. The explicit 14 on LABEL is the value implicit
		/// numbering would give after ENVIRONMENT_ARRAY at 13, so LABEL keeps 14 even if a member
		/// is later slipped in before it. ASSIGN at 61 is also under 128, so none of these kinds
		/// can share a number with a keyword. None of these members has a spelling in the letter
		/// dictionaries.
		/// </summary>
		LABEL = 14,
		/// <summary>
		/// ASSIGN is the byte the tokenizer stores for '=' (0x3D), which setVariable compares with.
		/// </summary>
		ASSIGN = 0x3D,

		// 命令
		CLS = 128, DATA, DIM, END, FOR, FCLOSE, FOPEN, FREAD, GOSUB, GOTO, IF, INPUT, LIST, LOCATE, NEW, NEXT, ON, PRINT, RANDOMIZE, READ, REM, RENUM, RESTORE, RUN, RETURN, SCREEN, CHDIR, FILES, KILL, LOAD, MKDIR, SAVE,

		/// <summary>
		/// These continue the implicit run from SAVE at 159, so AND is 160, MOD 164, CHR 166, RND
		/// 177 and KEY_STATE 183. Adding, removing or reordering any member between CLS and FWRITE
		/// renumbers every member after it in that run, so any comparison or stored value built on
		/// the old numbers changes meaning. The trailing underscore in STRING_, HEX_ and INT_ keeps
		/// these names apart from the kind members STRING, HEX and INT, since an enum cannot repeat
		/// a name; their spellings are string$, hex$ and int.
		/// </summary>
		AND, OR, XOR, NOT, MOD, ASC, CHR, MID, LEFT, RIGHT, STR, STRING_, VAL, HEX_, INT_, WAIT, SWAIT, RND, ABS, SGN, TIME, DATE, INKEY, KEY_STATE,
		/// <summary>
		/// SIN is 184, DEFSTR is 195 and FWRITE ends the implicit run at 196. Codes 197 to 207 are
		/// unassigned because GCLS is pinned to 208. Up to eleven members can be added here before
		/// they would collide with GCLS.
		/// </summary>
		SIN, COS, TAN, ASIN, ACOS, ATAN, SQR, RADIAN, DEGREE, DEFINT, DEFSNG, DEFSTR, FWRITE,

		/// <summary>
		/// Pinning GCLS to 208 fixes the codes of this run however the run before it grows: LINE is
		/// 209, CIRCLE 210, PSET 212, GRECT 219 and ROLL 220. Members here still number implicitly,
		/// so an insertion inside this run shifts every later member up to SPLAYING. C# accepts two
		/// enum members with the same value without any error, so a clash between the run above and
		/// this one would only show as two words comparing equal.
		/// </summary>
		GCLS = 208, LINE, CIRCLE, PAINT, PSET, POINT, GPUT, GGET, GLOAD, GSAVE, GREAD, GRECT, ROLL,
		/// <summary>
		/// This run continues from ROLL, so SPUT is 221 and SPLAYING ends it at 227. Codes 228 to
		/// 247 are unassigned because THEN is pinned to 248, which leaves room for twenty more
		/// members here. THEN, ELSE, TO and STEP take 248 to 251, so the highest code is 251. At
		/// most four members can follow STEP before a code would exceed 255, the largest value a
		/// single byte can hold.
		/// </summary>
		SPUT, SCLS, SLOAD, SPLAY, SSTOP, SVOLUME, SPLAYING,

		// オペランド
		THEN = 248, ELSE, TO, STEP
	};
}
