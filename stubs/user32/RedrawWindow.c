/*
 * Stand-in for user32.dll's RedrawWindow under Mono on Linux (Mono emulates SendMessage but has no
 * RedrawWindow, so the call throws EntryPointNotFoundException). Mono's Windows Forms repaints the
 * window itself once WM_SETREDRAW is turned back on, so this stand-in only answers "done" (TRUE),
 * as RedrawWindow does on Windows when it succeeds. SysaNix.exe.config maps user32.dll to this
 * library; it is linked against Mono's own user32 emulation (libMonoSupportW.so), so every other
 * user32 call (SendMessage) is still answered there.
 */
int RedrawWindow(void *window, const void *update, void *region, unsigned int flags)
{
    (void)window; (void)update; (void)region; (void)flags;
    return 1;
}
