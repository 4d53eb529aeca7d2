/*
 * Stand-in for Windows' wininet.dll, which Linux lacks: only InternetSetOption, the one function
 * NasProxyToggle calls. It reports the option on stderr and returns true; nothing is reloaded.
 * Build: cc -shared -fPIC -o bin/libwininet.so stubs/wininet.c
 */
#include <stdio.h>

int InternetSetOption(void *handle, int option, void *buffer, int length)
{
    fprintf(stderr, "wininet: InternetSetOption %d\n", option);
    return 1;
}
