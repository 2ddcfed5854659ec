/*
 * Stand-in for Windows' user32.dll off Windows, loaded by Mono as libuser32.so for the player's
 * [DllImport("user32.dll")] calls. RegisterWindowMessage gives every process the same number for the
 * same name, within 0xC000..0xFFFF as Windows does; PostMessage reaches no window here and returns 0.
 */
int RegisterWindowMessage(const char *name)
{
    unsigned int hash = 2166136261u;
    while (*name) hash = (hash ^ (unsigned char)*name++) * 16777619u;
    return 0xC000 + (int)(hash % 0x4000);
}

int PostMessage(void *target, int message, void *w, void *l) { return 0; }
