/*
 * Stand-in for user32.dll and dwmapi.dll off Windows: the few calls the program makes, on Xlib.
 * Window handles are X window ids. Built by stubs/win32/win32.targets as libuser32.so and
 * libdwmapi.so beside the program and the tests; Mono finds them for DllImport("user32.dll").
 */
#include <X11/Xlib.h>
#include <pthread.h>

/* Global hotkeys are accepted without effect: no key grab is made. */
int RegisterHotKey(unsigned long window, int id, unsigned int modifiers, unsigned int vk) { return 1; }
int UnregisterHotKey(unsigned long window, int id) { return 1; }
