/* Stand-in for Windows' advapi32.dll: the service control manager calls of RSDWin32, so that
   Garranix.Classes runs under Mono on Linux. Not Windows: each service is a file named by its name
   in lower case, in the folder $RSD_SERVICES_DIR (default /tmp/rsd-services), holding six lines: name,
   display name, binary path, start type (until the System.ServiceProcess stand-in moves it into the
   registry), description and current state. Errors are Windows' codes, reported through errno.
   Built with: gcc -shared -fPIC -o libadvapi32.so advapi32.c */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

enum { FIELDS = 6, LEN = 4096 };
enum { NAME, DISPLAY_NAME, BINARY_PATH, START_TYPE, DESCRIPTION, STATE };
enum { ERROR_INVALID_NAME = 123, ERROR_SERVICE_DOES_NOT_EXIST = 1060, ERROR_SERVICE_EXISTS = 1073 };
enum { SERVICE_CONFIG_DESCRIPTION = 1, SERVICE_WIN32_OWN_PROCESS = 0x10, SERVICE_STOPPED = 1 };

typedef char Service[FIELDS][LEN];
static char scm;

/* UTF-16 from Mono's marshalling to UTF-8, cut at LEN. */
static void utf8(const uint16_t *w, char *out)
{
  char *end = out + LEN - 4;
  for (; w && *w && out < end; w++) {
    unsigned c = *w;
    if (c < 0x80) {
      *out++ = c;
    } else if (c < 0x800) {
      *out++ = 0xC0 | c >> 6;
      *out++ = 0x80 | (c & 0x3F);
    } else {
      *out++ = 0xE0 | c >> 12;
      *out++ = 0x80 | (c >> 6 & 0x3F);
      *out++ = 0x80 | (c & 0x3F);
    }
  }
  *out = 0;
}

static const char *file_of(const char *name)
{
  static char path[2 * LEN];
  const char *dir = getenv("RSD_SERVICES_DIR");
  if (!dir)
    dir = "/tmp/rsd-services";
  mkdir(dir, 0777);
  size_t n = snprintf(path, LEN, "%s/", dir);
  for (; *name; name++)
    path[n++] = tolower((unsigned char)*name);
  path[n] = 0;
  return path;
}

static int load(const char *name, Service s)
{
  FILE *f = *name ? fopen(file_of(name), "r") : NULL;
  if (!f)
    return 0;
  for (int i = 0; i < FIELDS; i++) {
    if (!fgets(s[i], LEN, f))
      s[i][0] = 0;
    s[i][strcspn(s[i], "\n")] = 0;
  }
  fclose(f);
  return 1;
}

static int save(Service s)
{
  FILE *f = fopen(file_of(s[NAME]), "w");
  if (!f)
    return 0;
  for (int i = 0; i < FIELDS; i++)
    fprintf(f, "%s\n", s[i]);
  return fclose(f) == 0;
}

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *database, uint32_t access)
{
  return &scm;
}

void *OpenServiceW(void *manager, const uint16_t *name, uint32_t access)
{
  Service s;
  utf8(name, s[NAME]);
  if (!load(s[NAME], s)) {
    errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return NULL;
  }
  return strdup(s[NAME]);
}

void *CreateServiceW(void *manager, const uint16_t *name, const uint16_t *display_name, uint32_t access,
                     uint32_t type, uint32_t start_type, uint32_t error_control, const uint16_t *binary_path,
                     const uint16_t *group, uint32_t *tag, const uint16_t *dependencies,
                     const uint16_t *start_name, const uint16_t *password)
{
  Service s = {{0}}, existing;
  utf8(name, s[NAME]);
  if (!*s[NAME]) {
    errno = ERROR_INVALID_NAME;
    return NULL;
  }
  if (load(s[NAME], existing)) {
    errno = ERROR_SERVICE_EXISTS;
    return NULL;
  }
  utf8(display_name ? display_name : name, s[DISPLAY_NAME]);
  utf8(binary_path, s[BINARY_PATH]);
  sprintf(s[START_TYPE], "%u", start_type);
  sprintf(s[STATE], "%d", SERVICE_STOPPED);
  if (!save(s))
    return NULL;
  return strdup(s[NAME]);
}

int ChangeServiceConfig2W(void *service, uint32_t level, void *info)
{
  Service s;
  if (!load(service, s)) {
    errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return 0;
  }
  if (level == SERVICE_CONFIG_DESCRIPTION)
    utf8(*(uint16_t **)info, s[DESCRIPTION]);
  return save(s);
}

int DeleteService(void *service)
{
  if (remove(file_of(service)) != 0) {
    errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return 0;
  }
  return 1;
}

int CloseServiceHandle(void *handle)
{
  if (handle != &scm)
    free(handle);
  return 1;
}

int QueryServiceStatus(void *service, uint32_t status[7])
{
  Service s;
  memset(status, 0, 7 * sizeof *status);
  if (!load(service, s)) {
    errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return 0;
  }
  status[0] = SERVICE_WIN32_OWN_PROCESS;
  status[1] = atoi(s[STATE]);
  return 1;
}
