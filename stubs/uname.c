/* Stand-in for Windows' version report. Under Mono, Environment.OSVersion is
   the kernel release that uname() gives, so Setup's Windows 10 check refuses
   on Linux. Loaded with LD_PRELOAD, this makes uname() report the release of
   Windows 10 22H2, 10.0.19045; a start without it still shows the refusal. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <sys/utsname.h>

int uname(struct utsname *name) {
  int (*real)(struct utsname *) =
    (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
  int result = real(name);
  if (result == 0) {
    strcpy(name->release, "10.0.19045");
  }
  return result;
}
