/*
 * Stand-in for the Windows user32.dll and wininet.dll under Mono: built into libuser32.so,
 * and copied as libwininet.so, by src/Redirect.csproj. Only the functions the program calls.
 */
#include <X11/Xlib.h>
#include <stdint.h>

#define HWND_BROADCAST 0xffff

/* The same id, in 0xC000-0xFFFF, for the same name in every process. */
unsigned int RegisterWindowMessage(const char *name)
{
	uint32_t hash = 2166136261u;
	while(*name)
	{
		hash = (hash ^ (unsigned char)*name++) * 16777619u;
	}
	return 0xC000 + hash % 0x4000;
}

/* Mono's WinForms hands this X message to the WndProc of the control whose window is l[0]. */
static void post(Display *display, Atom type, Window window, long msg, long wparam, long lparam)
{
	XEvent event = { 0 };
	event.xclient.type = ClientMessage;
	event.xclient.window = window;
	event.xclient.message_type = type;
	event.xclient.format = 32;
	event.xclient.data.l[0] = window;
	event.xclient.data.l[1] = msg;
	event.xclient.data.l[2] = wparam;
	event.xclient.data.l[3] = lparam;
	XSendEvent(display, window, False, 0, &event);
}

static void broadcast(Display *display, Atom type, Window window, long msg, long wparam, long lparam)
{
	Window root, parent, *children;
	unsigned int count, i;
	post(display, type, window, msg, wparam, lparam);
	if(XQueryTree(display, window, &root, &parent, &children, &count))
	{
		for(i = 0; i < count; i++)
		{
			broadcast(display, type, children[i], msg, wparam, lparam);
		}
		XFree(children);
	}
}

int PostMessage(intptr_t hwnd, unsigned int msg, intptr_t wparam, intptr_t lparam)
{
	Display *display = XOpenDisplay(NULL);
	if(!display)
	{
		return 0;
	}
	Atom type = XInternAtom(display, "_SWF_PostMessageAtom", False);
	if(hwnd == HWND_BROADCAST)
	{
		broadcast(display, type, DefaultRootWindow(display), msg, wparam, lparam);
	}
	else
	{
		post(display, type, hwnd, msg, wparam, lparam);
	}
	XCloseDisplay(display);
	return 1;
}

int InternetSetOption(void *internet, unsigned int option, void *buffer, unsigned int length)
{
	return 1;
}
