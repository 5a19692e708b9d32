/* Stand-in for Windows Installer's msi.dll (built as libmsi.so for Mono): only the eight
 * functions Field Atlas calls to read properties from a package. The stand-in package form is a
 * UTF-8 text file whose first line is exactly "[Property]", followed by one "Name=Value" line per
 * property. Strings are UTF-16LE (2-byte units), as Mono passes them for CharSet.Unicode.
 * Handles are small integer ids into a table (MsiCreateRecord's handle must fit in 32 bits). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

#define ERROR_SUCCESS 0u
#define ERROR_INVALID_HANDLE 6u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_OPEN_FAILED 110u
#define ERROR_MORE_DATA 234u
#define ERROR_NO_MORE_ITEMS 259u
#define ERROR_BAD_QUERY_SYNTAX 1615u
#define ERROR_FUNCTION_FAILED 1627u

typedef uint16_t wchar16;
enum kind { DATABASE = 1, VIEW, RECORD };

struct object {
    enum kind kind;
    /* DATABASE: count names/values. RECORD: count + 1 fields in values (field 0 included). */
    uint32_t count;
    wchar16 **names, **values;
    /* VIEW: its database, the bound property name, and whether the row was fetched. */
    uintptr_t database;
    wchar16 *bound;
    int executed, fetched;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct object **table;
static uintptr_t table_size;

static size_t length16(const wchar16 *s) { size_t n = 0; if (s) while (s[n]) n++; return n; }
static wchar16 *copy16(const wchar16 *s)
{
    size_t n = length16(s); wchar16 *c = malloc((n + 1) * sizeof *c);
    if (c) { if (n) memcpy(c, s, n * sizeof *c); c[n] = 0; }
    return c;
}
static int equal16(const wchar16 *a, const wchar16 *b)
{
    size_t n = length16(a); return n == length16(b) && (n == 0 || memcmp(a, b, n * sizeof *a) == 0);
}

/* Decodes n bytes of UTF-8 to a terminated UTF-16 string; NULL when the bytes are not UTF-8. */
static wchar16 *from_utf8(const unsigned char *s, size_t n)
{
    wchar16 *out = malloc((n + 1) * sizeof *out); size_t o = 0, i = 0;
    if (!out) return NULL;
    while (i < n) {
        uint32_t c = s[i], extra, min;
        if (c < 0x80) { extra = 0; min = 0; }
        else if ((c & 0xE0) == 0xC0) { c &= 0x1F; extra = 1; min = 0x80; }
        else if ((c & 0xF0) == 0xE0) { c &= 0x0F; extra = 2; min = 0x800; }
        else if ((c & 0xF8) == 0xF0) { c &= 0x07; extra = 3; min = 0x10000; }
        else goto bad;
        if (extra && i + extra >= n) goto bad;
        for (uint32_t k = 1; k <= extra; k++) {
            if ((s[i + k] & 0xC0) != 0x80) goto bad;
            c = (c << 6) | (s[i + k] & 0x3F);
        }
        if (c < min || c > 0x10FFFF || (c >= 0xD800 && c <= 0xDFFF) || c == 0) goto bad;
        i += extra + 1;
        if (c >= 0x10000) { c -= 0x10000; out[o++] = (wchar16)(0xD800 + (c >> 10)); out[o++] = (wchar16)(0xDC00 + (c & 0x3FF)); }
        else out[o++] = (wchar16)c;
    }
    out[o] = 0; return out;
bad:
    free(out); return NULL;
}

/* Encodes a UTF-16 string (a file path) to UTF-8; NULL when it holds a lone surrogate. */
static char *to_utf8(const wchar16 *s)
{
    size_t n = length16(s), o = 0; char *out = malloc(n * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF) { free(out); return NULL; }
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 0x3F)); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0; return out;
}

static void destroy(struct object *o)
{
    if (!o) return;
    for (uint32_t i = 0; i < o->count + (o->kind == RECORD); i++) {
        if (o->names) free(o->names[i]);
        if (o->values) free(o->values[i]);
    }
    free(o->names); free(o->values); free(o->bound); free(o);
}

/* Stores o in the first free slot and returns its id (from 1), or 0 when out of memory. */
static uintptr_t add(struct object *o)
{
    uintptr_t id = 0;
    pthread_mutex_lock(&lock);
    for (uintptr_t i = 1; i < table_size; i++) if (!table[i]) { id = i; break; }
    if (!id) {
        uintptr_t size = table_size ? table_size * 2 : 16;
        struct object **grown = realloc(table, size * sizeof *grown);
        if (grown) {
            memset(grown + table_size, 0, (size - table_size) * sizeof *grown);
            id = table_size ? table_size : 1; table = grown; table_size = size;
        }
    }
    if (id) table[id] = o;
    pthread_mutex_unlock(&lock);
    if (!id) destroy(o);
    return id;
}

static struct object *get(uintptr_t id, enum kind kind)
{
    struct object *o = NULL;
    pthread_mutex_lock(&lock);
    if (id > 0 && id < table_size && table[id] && table[id]->kind == kind) o = table[id];
    pthread_mutex_unlock(&lock);
    return o;
}

static uint32_t new_record(uint32_t count)
{
    struct object *r = calloc(1, sizeof *r);
    if (!r || !(r->values = calloc((size_t)count + 1, sizeof *r->values))) { free(r); return 0; }
    r->kind = RECORD; r->count = count;
    return (uint32_t)add(r);
}

uint32_t MsiOpenDatabase(const wchar16 *file, const void *persist, uintptr_t *handle)
{
    /* persist is not used: the stand-in only opens packages read-only. */
    if (!handle) return ERROR_INVALID_PARAMETER;
    *handle = 0;
    char *path = to_utf8(file); FILE *f = path ? fopen(path, "rb") : NULL;
    free(path);
    if (!f) return ERROR_OPEN_FAILED;
    struct object *db = calloc(1, sizeof *db); char *line = NULL; size_t size = 0; ssize_t n; int first = 1, ok = db != NULL;
    if (db) db->kind = DATABASE;
    while (ok && (n = getline(&line, &size, f)) >= 0) {
        if (n > 0 && line[n - 1] == '\n') line[--n] = 0;
        if (n > 0 && line[n - 1] == '\r') line[--n] = 0;
        if ((size_t)n != strlen(line)) { ok = 0; break; }
        if (first) { ok = strcmp(line, "[Property]") == 0; first = 0; continue; }
        if (n == 0) continue;
        char *eq = strchr(line, '=');
        if (!eq || eq == line) { ok = 0; break; }
        wchar16 **names = realloc(db->names, (db->count + 1) * sizeof *names);
        if (names) db->names = names;
        wchar16 **values = realloc(db->values, (db->count + 1) * sizeof *values);
        if (values) db->values = values;
        if (!names || !values) { ok = 0; break; }
        db->names[db->count] = from_utf8((unsigned char *)line, (size_t)(eq - line));
        db->values[db->count] = from_utf8((unsigned char *)eq + 1, strlen(eq + 1));
        db->count++;
        ok = db->names[db->count - 1] && db->values[db->count - 1];
    }
    free(line); fclose(f);
    if (!ok || first) { destroy(db); return ERROR_OPEN_FAILED; }
    return (*handle = add(db)) ? ERROR_SUCCESS : ERROR_OPEN_FAILED;
}

uint32_t MsiDatabaseOpenView(uintptr_t database, const wchar16 *query, uintptr_t *view)
{
    static const char accepted[] = "SELECT `Value` FROM `Property` WHERE `Property` = ?";
    if (!view) return ERROR_INVALID_PARAMETER;
    *view = 0;
    if (!get(database, DATABASE)) return ERROR_INVALID_HANDLE;
    size_t n = length16(query);
    if (n != sizeof accepted - 1) return ERROR_BAD_QUERY_SYNTAX;
    for (size_t i = 0; i < n; i++) if (query[i] != (unsigned char)accepted[i]) return ERROR_BAD_QUERY_SYNTAX;
    struct object *v = calloc(1, sizeof *v);
    if (!v) return ERROR_FUNCTION_FAILED;
    v->kind = VIEW; v->database = database;
    return (*view = add(v)) ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

uint32_t MsiViewExecute(uintptr_t view, uintptr_t record)
{
    struct object *v = get(view, VIEW), *r = get(record, RECORD);
    if (!v) return ERROR_INVALID_HANDLE;
    if (!r || r->count < 1) return ERROR_FUNCTION_FAILED; /* the query's one parameter is unbound */
    wchar16 *name = copy16(r->values[1]);
    if (!name) return ERROR_FUNCTION_FAILED;
    free(v->bound); v->bound = name; v->executed = 1; v->fetched = 0;
    return ERROR_SUCCESS;
}

uint32_t MsiViewFetch(uintptr_t view, uintptr_t *record)
{
    if (!record) return ERROR_INVALID_PARAMETER;
    *record = 0;
    struct object *v = get(view, VIEW), *db;
    if (!v) return ERROR_INVALID_HANDLE;
    if (!v->executed || !(db = get(v->database, DATABASE))) return ERROR_FUNCTION_FAILED;
    if (v->fetched) return ERROR_NO_MORE_ITEMS;
    for (uint32_t i = 0; i < db->count; i++) {
        if (!equal16(db->names[i], v->bound)) continue;
        uint32_t id = new_record(1); struct object *r = get(id, RECORD);
        if (!r || !(r->values[1] = copy16(db->values[i]))) return ERROR_FUNCTION_FAILED;
        v->fetched = 1; *record = id;
        return ERROR_SUCCESS;
    }
    v->fetched = 1;
    return ERROR_NO_MORE_ITEMS;
}

uint32_t MsiRecordGetString(uintptr_t record, uint32_t field, wchar16 *value, uint32_t *length)
{
    struct object *r = get(record, RECORD);
    if (!r) return ERROR_INVALID_HANDLE;
    if (!length || field > r->count) return ERROR_INVALID_PARAMETER;
    const wchar16 *s = r->values[field]; uint32_t n = (uint32_t)length16(s), room = *length;
    *length = n;
    if (!value) return ERROR_SUCCESS;
    if (room <= n) {
        if (room > 0) { if (room > 1) memcpy(value, s, (room - 1) * sizeof *value); value[room - 1] = 0; }
        return ERROR_MORE_DATA;
    }
    if (n) memcpy(value, s, n * sizeof *value);
    value[n] = 0;
    return ERROR_SUCCESS;
}

uint32_t MsiCreateRecord(uint32_t count) { return new_record(count); }

uint32_t MsiRecordSetString(uintptr_t record, uint32_t field, const wchar16 *value)
{
    struct object *r = get(record, RECORD);
    if (!r) return ERROR_INVALID_HANDLE;
    if (field > r->count) return ERROR_INVALID_PARAMETER;
    wchar16 *c = copy16(value);
    if (!c) return ERROR_FUNCTION_FAILED;
    free(r->values[field]); r->values[field] = c;
    return ERROR_SUCCESS;
}

uint32_t MsiCloseHandle(uintptr_t handle)
{
    if (handle == 0) return ERROR_SUCCESS;
    struct object *o = NULL;
    pthread_mutex_lock(&lock);
    if (handle < table_size) { o = table[handle]; table[handle] = NULL; }
    pthread_mutex_unlock(&lock);
    if (!o) return ERROR_INVALID_HANDLE;
    destroy(o);
    return ERROR_SUCCESS;
}
