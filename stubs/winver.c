/* 替身：让 Mono 的 Environment.OSVersion 报出 Windows 版本。
 * 作为 LD_PRELOAD 库，uname() 把 STUB_WINVER（如 10.0.19045）当作系统的 release 返回。 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>

int uname(struct utsname *buf)
{
    int (*real_uname)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    int rc = real_uname(buf);
    const char *ver = getenv("STUB_WINVER");
    if (rc == 0 && ver != NULL)
    {
        strncpy(buf->release, ver, sizeof(buf->release) - 1);
        buf->release[sizeof(buf->release) - 1] = '\0';
    }
    return rc;
}
