/* Stand-in for Windows' user32 under Mono, built into libuser32.so beside the desktop shell's exe so
   that Mono loads it in place of its own user32 fallback, which lacks SetWinEventHook. It holds only
   what runs here: the hook is accepted and never reports an event, so no dialog is moved. */
void *SetWinEventHook(unsigned first, unsigned last, void *module, void *callback, unsigned process, unsigned thread, unsigned flags) {
    return (void *)1;
}

int UnhookWinEvent(void *hook) {
    return hook != 0;
}
