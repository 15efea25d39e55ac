/*
 * Stand-in for user32.dll's GetKeyState on Linux (Mono finds it as libuser32.dll.so).
 * It answers only whether a key is held down, read from the X server the window runs on
 * (XQueryKeymap); toggle state is not kept. The Windows virtual-key codes that BASIC programs
 * use are mapped to X key symbols: letters, digits, space, Enter, Esc, the arrow keys, Shift
 * and Ctrl.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

static int keysym_down(const char *keys, KeySym sym)
{
	KeyCode code = XKeysymToKeycode(display, sym);
	return code != 0 && (keys[code / 8] & (1 << (code % 8))) != 0;
}

short GetKeyState(int nVirtKey)
{
	KeySym first = NoSymbol, second = NoSymbol;
	char keys[32];

	if (nVirtKey >= 'A' && nVirtKey <= 'Z')
		first = XK_a + (nVirtKey - 'A');
	else if (nVirtKey >= '0' && nVirtKey <= '9')
		first = XK_0 + (nVirtKey - '0');
	else switch (nVirtKey) {
	case 0x20: first = XK_space; break;
	case 0x0D: first = XK_Return; second = XK_KP_Enter; break;
	case 0x1B: first = XK_Escape; break;
	case 0x25: first = XK_Left; break;
	case 0x26: first = XK_Up; break;
	case 0x27: first = XK_Right; break;
	case 0x28: first = XK_Down; break;
	case 0x10: first = XK_Shift_L; second = XK_Shift_R; break;
	case 0x11: first = XK_Control_L; second = XK_Control_R; break;
	default: return 0;
	}

	if (display == NULL && (display = XOpenDisplay(NULL)) == NULL)
		return 0;
	XQueryKeymap(display, keys);
	if (keysym_down(keys, first) || (second != NoSymbol && keysym_down(keys, second)))
		return (short)0x8000;
	return 0;
}
