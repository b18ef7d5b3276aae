/* Stand-in for Windows' kernel32.dll: only GetModuleHandle, whose handle VoiceApp passes on to
 * SetWindowsHookEx, which ignores it. */
void *GetModuleHandle(const char *moduleName)
{
    static char module;
    return &module;
}
