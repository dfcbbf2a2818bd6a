/* Stand-in for the native library Add_TCPPort_Dll.dll, which creates a Windows TCP/IP printer port
 * for a printer. It creates nothing: it records each request (printer, port name, address, port)
 * as a tab-separated line in Add_TCPPort_Dll.log beside itself and returns 0, or -1 when it cannot
 * write that file. src/BranoLin.csproj builds it with gcc on Linux. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

int AddTCPPortForPrinter(const char *printer, const char *portName, const char *ip, unsigned short port)
{
    Dl_info self;
    char path[4096];
    if (!dladdr((void *)AddTCPPortForPrinter, &self) || !self.dli_fname)
        return -1;
    const char *slash = strrchr(self.dli_fname, '/');
    snprintf(path, sizeof path, "%.*sAdd_TCPPort_Dll.log", slash ? (int)(slash - self.dli_fname + 1) : 0, self.dli_fname);
    FILE *log = fopen(path, "a");
    if (!log)
        return -1;
    fprintf(log, "%s\t%s\t%s\t%u\n", printer, portName, ip, port);
    fclose(log);
    return 0;
}
