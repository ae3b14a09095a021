/* Stand-in for Windows' user32.dll, which these machines lack: ShowWindow does nothing and returns 0. */
int ShowWindow(void *window, int command)
{
    return 0;
}
