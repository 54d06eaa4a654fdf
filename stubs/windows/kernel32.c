/* Stand-in for the kernel32.dll imports of InstalledAppPath (Windows only) on Linux under Mono.
 * CreateFileW opens a file or folder as a plain fd, DeviceIoControl(FSCTL_SET_REPARSE_POINT)
 * turns the folder into a symlink to the mount point's printed target (a Windows mount point is a
 * symlink here), GetFinalPathNameByHandleW resolves the fd's path. Win32 error codes go to errno,
 * which Mono reports as the last Win32 error. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "utf16.h"

#define FSCTL_SET_REPARSE_POINT 0x000900a4u
#define IO_REPARSE_TAG_MOUNT_POINT 0xA0000003u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u
#define OPEN_EXISTING 3u

static int win32_error(int error) {
  switch (error) {
  case ENOENT: return 2;   /* ERROR_FILE_NOT_FOUND */
  case ENOTDIR: return 3;  /* ERROR_PATH_NOT_FOUND */
  case EACCES: case EPERM: return 5; /* ERROR_ACCESS_DENIED */
  case ENOTEMPTY: return 145; /* ERROR_DIR_NOT_EMPTY */
  default: return 87;      /* ERROR_INVALID_PARAMETER */
  }
}

static int fd_path(intptr_t handle, char *path, size_t size) {
  char link[64];
  snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
  ssize_t n = readlink(link, path, size - 1);
  if (n < 0) return -1;
  path[n] = 0;
  return 0;
}

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                     uint32_t creation, uint32_t flags, void *template_file) {
  char path[PATH_MAX];
  (void)access; (void)share; (void)security; (void)template_file;
  if (creation != OPEN_EXISTING) { errno = 87; return -1; }
  to_utf8(name, utf16_length(name), path, sizeof path);
  int fd = (flags & FILE_FLAG_OPEN_REPARSE_POINT) ? open(path, O_PATH | O_NOFOLLOW) : open(path, O_RDONLY);
  if (fd < 0) { errno = win32_error(errno); return -1; }
  return fd;
}

int DeviceIoControl(intptr_t handle, uint32_t code, const uint8_t *input, int input_size, void *output,
                    int output_size, int *returned, void *overlapped) {
  char path[PATH_MAX], target[PATH_MAX], temporary[PATH_MAX + 32];
  struct stat status;
  uint32_t tag;
  uint16_t print_offset, print_length;
  (void)output; (void)output_size; (void)overlapped;
  if (returned) *returned = 0;
  if (code != FSCTL_SET_REPARSE_POINT || input_size < 16) { errno = 50; return 0; } /* ERROR_NOT_SUPPORTED */
  memcpy(&tag, input, 4);
  memcpy(&print_offset, input + 12, 2);
  memcpy(&print_length, input + 14, 2);
  if (tag != IO_REPARSE_TAG_MOUNT_POINT || 16 + print_offset + print_length > input_size) { errno = 4392; return 0; } /* ERROR_INVALID_REPARSE_DATA */
  to_utf8((const uint16_t *)(input + 16 + print_offset), print_length / 2, target, sizeof target);
  if (fd_path(handle, path, sizeof path) != 0 || lstat(path, &status) != 0) { errno = 6; return 0; } /* ERROR_INVALID_HANDLE */
  if (S_ISLNK(status.st_mode)) {
    /* Replace an older mount point in one step. */
    snprintf(temporary, sizeof temporary, "%s.%d.link", path, (int)getpid());
    if (symlink(target, temporary) != 0 || rename(temporary, path) != 0) { unlink(temporary); errno = win32_error(errno); return 0; }
    return 1;
  }
  if (!S_ISDIR(status.st_mode) || rmdir(path) != 0 || symlink(target, path) != 0) {
    errno = S_ISDIR(status.st_mode) ? win32_error(errno) : 4390; /* ERROR_NOT_A_REPARSE_POINT */
    return 0;
  }
  return 1;
}

uint32_t GetFinalPathNameByHandleW(intptr_t handle, uint16_t *buffer, uint32_t size, uint32_t flags) {
  char path[PATH_MAX], full[PATH_MAX + 4];
  (void)flags;
  if (fd_path(handle, path, sizeof path) != 0) { errno = 6; return 0; }
  snprintf(full, sizeof full, "\\\\?\\%s", path);
  /* Count UTF-16 units of the UTF-8 path. */
  uint32_t units = 0;
  for (const unsigned char *p = (const unsigned char *)full; *p; p++) {
    if ((*p & 0xC0) != 0x80) units += (*p >= 0xF0) ? 2 : 1;
  }
  if (units + 1 > size) return units + 1;
  uint32_t o = 0;
  for (const unsigned char *p = (const unsigned char *)full; *p;) {
    uint32_t c;
    if (*p < 0x80) c = *p++;
    else if (*p < 0xE0) { c = ((p[0] & 0x1F) << 6) | (p[1] & 0x3F); p += 2; }
    else if (*p < 0xF0) { c = ((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
    else { c = ((p[0] & 0x07) << 18) | ((p[1] & 0x3F) << 12) | ((p[2] & 0x3F) << 6) | (p[3] & 0x3F); p += 4; }
    if (c >= 0x10000) { c -= 0x10000; buffer[o++] = 0xD800 + (c >> 10); buffer[o++] = 0xDC00 + (c & 0x3FF); }
    else buffer[o++] = (uint16_t)c;
  }
  buffer[o] = 0;
  return o;
}
