/* Stands in for ADVAPI32.dll!LogonUserW and kernel32.dll!FormatMessage (Windows logon), as the portal's
 * ActiveDirectoryHelper imports them under Mono (CharSet.Auto: UTF-8 strings; SetLastError: Mono reads
 * errno). The accounts and passwords are those of signin-directory.txt beside this library (the copy the
 * build puts in the output, which UserPrincipal.ChangePassword writes). A logon token is the account's
 * Unix uid, which is what a WindowsIdentity token is under Mono. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define ERROR_NO_SUCH_USER 1317
#define ERROR_LOGON_FAILURE 1326

/* Looks the account up in the directory file (names ignore case): 1 with its name as written there and its
 * password copied, 0 if it is not there. */
static int find_account(const char *user, char *account, char *password, size_t size)
{
    Dl_info info;
    char path[4096], line[1024];
    int found = 0;
    if (!dladdr((void *)find_account, &info) || !info.dli_fname)
        return 0;
    const char *slash = strrchr(info.dli_fname, '/');
    snprintf(path, sizeof path, "%.*ssignin-directory.txt", slash ? (int)(slash - info.dli_fname + 1) : 0, info.dli_fname);
    FILE *file = fopen(path, "r");
    if (!file)
        return 0;
    while (!found && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        char *name = strchr(line, ':'), *pass;
        if (!name || strncmp(line, "user:", 5) != 0 || !(pass = strchr(++name, ':')))
            continue;
        *pass++ = 0;
        if (strcasecmp(name, user) == 0) {
            snprintf(account, size, "%s", name);
            snprintf(password, size, "%s", pass);
            found = 1;
        }
    }
    fclose(file);
    return found;
}

/* The domain is not checked: under Mono a token (a uid) carries no domain, and the directory has one. */
int LogonUserW(const char *user, const char *domain, const char *password, int logonType, int logonProvider, intptr_t *token)
{
    char name[512], stored[512], buffer[4096];
    struct passwd account, *result = NULL;
    (void)domain; (void)logonType; (void)logonProvider;
    if (!user || !find_account(user, name, stored, sizeof stored)) {
        errno = ERROR_NO_SUCH_USER;
        return 0;
    }
    if (!password || strcmp(password, stored) != 0) {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    /* An account of the directory without its Unix account (setup-accounts.sh not run) cannot log on. */
    if (getpwnam_r(name, &account, buffer, sizeof buffer, &result) != 0 || !result) {
        errno = ERROR_NO_SUCH_USER;
        return 0;
    }
    *token = (intptr_t)result->pw_uid;
    errno = 0;
    return 1;
}

unsigned int FormatMessage(unsigned int flags, void *source, int messageId, unsigned int languageId, char *buffer, unsigned int size, char **arguments)
{
    const char *text;
    (void)flags; (void)source; (void)languageId; (void)arguments;
    switch (messageId) {
    case 0: text = "The operation completed successfully."; break;
    case ERROR_NO_SUCH_USER: text = "The specified account does not exist."; break;
    case ERROR_LOGON_FAILURE: text = "The user name or password is incorrect."; break;
    default: text = "Unknown error."; break;
    }
    if (!buffer || size == 0)
        return 0;
    snprintf(buffer, size, "%s", text);
    return (unsigned int)strlen(buffer);
}
