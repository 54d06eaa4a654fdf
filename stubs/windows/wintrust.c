/* Stand-in for wintrust.dll's WinVerifyTrust on Linux under Mono, as UpdateTrust calls it (one
 * file, no user interface): hands the file to Debian's osslsigncode, which checks its Authenticode
 * signature, the file's digest against it and the signer's chain to the machine's trusted CAs.
 * Returns 0 when the file verifies and TRUST_E_SUBJECT_NOT_TRUSTED when it does not. */
#include <fcntl.h>
#include <limits.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>
#include "utf16.h"

#define WTD_CHOICE_FILE 1u
#define TRUST_E_SUBJECT_NOT_TRUSTED ((int32_t)0x800B0004u)
#define TRUST_E_SYSTEM_ERROR ((int32_t)0x80096001u)
#define E_INVALIDARG ((int32_t)0x80070057u)

typedef struct { uint32_t size; const uint16_t *path; void *handle; void *subject; } trust_file;
typedef struct {
  uint32_t size; void *policy; void *client; uint32_t ui_choice, revocation_checks, union_choice;
  trust_file *file;
} trust_data;

int32_t WinVerifyTrust(void *window, const void *action, const trust_data *data) {
  char path[PATH_MAX];
  int status;
  (void)window; (void)action;
  if (!data || data->union_choice != WTD_CHOICE_FILE || !data->file || !data->file->path) return E_INVALIDARG;
  to_utf8(data->file->path, utf16_length(data->file->path), path, sizeof path);
  pid_t child = fork();
  if (child == 0) {
    int quiet = open("/dev/null", O_WRONLY);
    dup2(quiet, 1);
    dup2(quiet, 2);
    execlp("osslsigncode", "osslsigncode", "verify", "-in", path,
           "-CAfile", "/etc/ssl/certs/ca-certificates.crt", (char *)0);
    _exit(127);
  }
  if (child < 0 || waitpid(child, &status, 0) != child) return TRUST_E_SYSTEM_ERROR;
  return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
