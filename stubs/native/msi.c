/* Stand-in for the Windows Installer component calls of msi.dll (MsiEnumComponentsEx,
 * MsiEnumClientsEx, MsiGetComponentPathEx), which Linux lacks. The installed components come
 * from the "msi" file of the stand-ins' data folder (stubdata.h), one component of one product
 * a line:
 *   product_code component_code context user_sid state key_path
 * e.g. "{6F1A2B3C-0000-4000-8000-00000000A001} {6F1A2B3C-0000-4000-8000-00000000C001} machine -
 * local C:\Program Files\Acme\acme.exe". context: machine, usermanaged or userunmanaged; user_sid
 * "-" for machine; state: local, source, absent or advertised; the key path last, spaces allowed.
 * aliases: libMsi.so libmsi.dll.so libMsi.dll.so */
#include <stdint.h>
#include "stubdata.h"

enum { ERROR_SUCCESS = 0, ERROR_INVALID_PARAMETER = 87, ERROR_MORE_DATA = 234, ERROR_NO_MORE_ITEMS = 259 };
enum { INSTALLSTATE_UNKNOWN = -1, INSTALLSTATE_INVALIDARG = -2, INSTALLSTATE_MOREDATA = -3,
       INSTALLSTATE_ADVERTISED = 1, INSTALLSTATE_ABSENT = 2, INSTALLSTATE_LOCAL = 3, INSTALLSTATE_SOURCE = 4 };
#define ALL_USERS_SID "S-1-1-0"

typedef struct {
    char product[64], component[64], sid[192], path[2048];
    uint32_t context;
    int state;
} msi_line;

static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++) out[i] = wide[i] < 128 ? (char)wide[i] : '?';
    out[i] = 0;
}

/* Copies s into a caller's buffer of *count characters; ERROR_MORE_DATA (and the length needed
 * in *count) when it does not fit. A NULL buffer only asks for the length. */
static uint32_t put_wide(const char *s, uint16_t *buffer, uint32_t *count)
{
    uint32_t length = (uint32_t)strlen(s);
    if (!buffer) {
        if (count) *count = length;
        return ERROR_SUCCESS;
    }
    if (!count || *count <= length) {
        if (count) *count = length;
        return ERROR_MORE_DATA;
    }
    for (uint32_t i = 0; i <= length; i++) buffer[i] = (uint8_t)s[i];
    *count = length;
    return ERROR_SUCCESS;
}

static int read_line(FILE *file, msi_line *m)
{
    static const char *states[] = { "advertised", "absent", "local", "source" };
    char line[4096];
    char *f[STUB_MAX_FIELDS];
    int n;
    while ((n = stub_next_record(file, line, sizeof line, f)) >= 0) {
        if (n < 6) continue;
        memset(m, 0, sizeof *m);
        snprintf(m->product, sizeof m->product, "%s", f[0]);
        snprintf(m->component, sizeof m->component, "%s", f[1]);
        m->context = strcasecmp(f[2], "usermanaged") == 0 ? 1 : strcasecmp(f[2], "userunmanaged") == 0 ? 2 : 4;
        snprintf(m->sid, sizeof m->sid, "%s", f[3]);
        m->state = INSTALLSTATE_UNKNOWN;
        for (int i = 0; i < 4; i++) if (strcasecmp(states[i], f[4]) == 0) m->state = INSTALLSTATE_ADVERTISED + i;
        for (int i = 5; i < n; i++) {
            size_t used = strlen(m->path);
            snprintf(m->path + used, sizeof m->path - used, "%s%s", i > 5 ? " " : "", f[i]);
        }
        return 1;
    }
    return 0;
}

/* A line is in scope when its context is one asked for and its user is the one asked for:
 * "S-1-1-0" means every user, NULL or empty the machine (no user). */
static int in_scope(const msi_line *m, const char *sid, uint32_t context)
{
    if (!(m->context & context)) return 0;
    if (strcmp(sid, ALL_USERS_SID) == 0) return 1;
    return strcasecmp(sid, m->sid) == 0;
}

/* The index-th distinct (component, context, user) in scope, as Windows enumerates them. */
uint32_t MsiEnumComponentsExW(const uint16_t *userSid, uint32_t context, uint32_t index, uint16_t *componentCode,
                              uint32_t *installedContext, uint16_t *sid, uint32_t *sidCount)
{
    msi_line m, seen[512];
    uint32_t found = 0;
    char wantedSid[192];
    narrow(userSid, wantedSid, sizeof wantedSid);
    FILE *file = stub_open("msi", "r");
    while (file && read_line(file, &m)) {
        if (!in_scope(&m, wantedSid, context)) continue;
        int repeated = 0;
        for (uint32_t i = 0; i < found && i < 512 && !repeated; i++)
            repeated = strcasecmp(seen[i].component, m.component) == 0 && seen[i].context == m.context && strcasecmp(seen[i].sid, m.sid) == 0;
        if (repeated) continue;
        if (found == index) {
            fclose(file);
            put_wide(m.component, componentCode, &(uint32_t){ 39 });
            if (installedContext) *installedContext = m.context;
            return put_wide(m.sid, sid, sidCount);
        }
        if (found < 512) seen[found] = m;
        found++;
    }
    if (file) fclose(file);
    return ERROR_NO_MORE_ITEMS;
}

/* The index-th product in scope that has the component. */
uint32_t MsiEnumClientsExW(const uint16_t *component, const uint16_t *userSid, uint32_t context, uint32_t productIndex,
                           uint16_t *productCode, uint32_t *installedContext, uint16_t *sid, uint32_t *sidCount)
{
    msi_line m;
    uint32_t found = 0;
    char wantedComponent[64], wantedSid[192];
    if (!component) return ERROR_INVALID_PARAMETER;
    narrow(component, wantedComponent, sizeof wantedComponent);
    narrow(userSid, wantedSid, sizeof wantedSid);
    FILE *file = stub_open("msi", "r");
    while (file && read_line(file, &m)) {
        if (strcasecmp(m.component, wantedComponent) != 0 || !in_scope(&m, wantedSid, context)) continue;
        if (found++ == productIndex) {
            fclose(file);
            put_wide(m.product, productCode, &(uint32_t){ 39 });
            if (installedContext) *installedContext = m.context;
            return put_wide(m.sid, sid, sidCount);
        }
    }
    if (file) fclose(file);
    return ERROR_NO_MORE_ITEMS;
}

/* The key path and install state of one product's component. */
int MsiGetComponentPathExW(const uint16_t *productCode, const uint16_t *componentCode, const uint16_t *userSid,
                           uint32_t context, uint16_t *path, uint32_t *pathCount)
{
    msi_line m;
    char product[64], component[64], wantedSid[192];
    if (!productCode || !componentCode) return INSTALLSTATE_INVALIDARG;
    narrow(productCode, product, sizeof product);
    narrow(componentCode, component, sizeof component);
    narrow(userSid, wantedSid, sizeof wantedSid);
    FILE *file = stub_open("msi", "r");
    while (file && read_line(file, &m)) {
        if (strcasecmp(m.product, product) != 0 || strcasecmp(m.component, component) != 0 || !in_scope(&m, wantedSid, context)) continue;
        fclose(file);
        if (put_wide(m.path, path, pathCount) == ERROR_MORE_DATA) return INSTALLSTATE_MOREDATA;
        return m.state;
    }
    if (file) fclose(file);
    return INSTALLSTATE_UNKNOWN;
}
