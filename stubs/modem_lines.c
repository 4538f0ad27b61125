/*
 * Stand-in for a serial cable's modem lines, which a pseudo-terminal does not have. Loaded with
 * LD_PRELOAD, it wraps ioctl: where the device refuses TIOCMBIS, TIOCMBIC or TIOCMSET (raising or
 * dropping DTR and RTS) it reports success, and where it refuses TIOCMGET it answers with the
 * number (TIOCM_* bits, such as 0x20 for CTS, 0x100 for DSR, 0x40 for DCD) read from the file that
 * ECR_MODEM_LINES names; a missing file gives 0, no line raised.
 *   gcc -shared -fPIC -o modem_lines.so stubs/modem_lines.c -ldl
 *   LD_PRELOAD=$PWD/modem_lines.so ECR_MODEM_LINES=/tmp/lines dotnet run ...
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/ioctl.h>

static int read_lines( void ) {
    int lines = 0;
    const char *path = getenv( "ECR_MODEM_LINES" );
    FILE *f = path ? fopen( path, "r" ) : NULL;
    if( f ) {
        if( fscanf( f, "%i", &lines ) != 1 ) lines = 0;
        fclose( f );
    }
    return lines;
}

int ioctl( int fd, unsigned long request, ... ) {
    static int (*real_ioctl)( int, unsigned long, void * );
    va_list ap;
    va_start( ap, request );
    void *arg = va_arg( ap, void * );
    va_end( ap );

    if( !real_ioctl ) real_ioctl = (int (*)( int, unsigned long, void * ))dlsym( RTLD_NEXT, "ioctl" );
    int res = real_ioctl( fd, request, arg );
    if( res == -1 && (errno == ENOTTY || errno == EINVAL) ) {
        switch( request ) {
            case TIOCMBIS:
            case TIOCMBIC:
            case TIOCMSET:
                return 0;
            case TIOCMGET:
                *(int *)arg = read_lines();
                return 0;
        }
    }
    return res;
}
