/* Stand-in for the Windows shell's link object (ShellLink, CLSID 00021401-0000-0000-C000-000000000046),
 * which this machine lacks. Mono's COM interop loads it as libole32.so for DllImport("ole32.dll") and calls
 * CoCreateInstance. The object answers IShellLinkW and IPersistFile; Save writes the values that were set
 * as plain UTF-8 text lines: target, working folder, description, then icon path and index. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stddef.h>

typedef int32_t HRESULT;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID CLSID_ShellLink = { 0x00021401, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { 0x000214F9, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { 0x0000010B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

typedef struct {
    void **shell_link_vtbl;
    void **persist_file_vtbl;
    long refs;
    uint16_t *path, *working_directory, *description, *icon_path;
    int icon_index;
} ShellLink;

static ShellLink *from_persist_file(void *self) { return (ShellLink *)((char *)self - offsetof(ShellLink, persist_file_vtbl)); }

static int same_guid(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

static HRESULT not_implemented() { return E_NOTIMPL; }

static uint16_t *copy_utf16(const uint16_t *value)
{
    size_t length = 0;
    while (value && value[length]) length++;
    uint16_t *copy = malloc((length + 1) * sizeof(uint16_t));
    if (copy) {
        if (length) memcpy(copy, value, length * sizeof(uint16_t));
        copy[length] = 0;
    }
    return copy;
}

static HRESULT set_value(uint16_t **field, const uint16_t *value)
{
    uint16_t *copy = copy_utf16(value);
    if (!copy) return E_OUTOFMEMORY;
    free(*field);
    *field = copy;
    return S_OK;
}

/* Writes a UTF-16 string as UTF-8, joining surrogate pairs. */
static void write_utf8(FILE *out, const uint16_t *value)
{
    for (size_t i = 0; value && value[i]; i++) {
        uint32_t c = value[i];
        if (c >= 0xD800 && c < 0xDC00 && value[i + 1] >= 0xDC00 && value[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (value[++i] - 0xDC00);
        if (c < 0x80) fputc((int)c, out);
        else if (c < 0x800) fprintf(out, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(out, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(out, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

static unsigned long add_ref(ShellLink *link) { return (unsigned long)__atomic_add_fetch(&link->refs, 1, __ATOMIC_SEQ_CST); }

static HRESULT query_interface(ShellLink *link, const GUID *iid, void **result)
{
    if (!result) return E_POINTER;
    if (same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IShellLinkW)) *result = &link->shell_link_vtbl;
    else if (same_guid(iid, &IID_IPersistFile)) *result = &link->persist_file_vtbl;
    else {
        *result = NULL;
        return E_NOINTERFACE;
    }
    add_ref(link);
    return S_OK;
}

static unsigned long release(ShellLink *link)
{
    long refs = __atomic_sub_fetch(&link->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) {
        free(link->path);
        free(link->working_directory);
        free(link->description);
        free(link->icon_path);
        free(link);
    }
    return (unsigned long)refs;
}

static HRESULT set_description(ShellLink *self, const uint16_t *name) { return set_value(&self->description, name); }
static HRESULT set_working_directory(ShellLink *self, const uint16_t *dir) { return set_value(&self->working_directory, dir); }
static HRESULT set_path(ShellLink *self, const uint16_t *file) { return set_value(&self->path, file); }

static HRESULT set_icon_location(ShellLink *self, const uint16_t *icon_path, int icon)
{
    self->icon_index = icon;
    return set_value(&self->icon_path, icon_path);
}

static HRESULT file_query_interface(void *self, const GUID *iid, void **result) { return query_interface(from_persist_file(self), iid, result); }
static unsigned long file_add_ref(void *self) { return add_ref(from_persist_file(self)); }
static unsigned long file_release(void *self) { return release(from_persist_file(self)); }

static HRESULT save(void *self, const uint16_t *file_name, int remember)
{
    ShellLink *link = from_persist_file(self);
    (void)remember;
    if (!file_name) return E_POINTER;
    /* The file name comes as UTF-16; fopen takes it as UTF-8. */
    char *name = NULL;
    size_t size = 0;
    FILE *name_stream = open_memstream(&name, &size);
    if (!name_stream) return E_OUTOFMEMORY;
    write_utf8(name_stream, file_name);
    fclose(name_stream);
    FILE *out = fopen(name, "w");
    free(name);
    if (!out) return E_FAIL;
    write_utf8(out, link->path);
    fputc('\n', out);
    write_utf8(out, link->working_directory);
    fputc('\n', out);
    write_utf8(out, link->description);
    fputc('\n', out);
    write_utf8(out, link->icon_path);
    fprintf(out, ",%d\n", link->icon_index);
    return fclose(out) == 0 ? S_OK : E_FAIL;
}

/* IUnknown's three slots, then IShellLinkW's eighteen in their order. */
static void *shell_link_vtbl[] = {
    query_interface, add_ref, release,
    not_implemented /* GetPath */, not_implemented /* GetIDList */, not_implemented /* SetIDList */,
    not_implemented /* GetDescription */, set_description,
    not_implemented /* GetWorkingDirectory */, set_working_directory,
    not_implemented /* GetArguments */, not_implemented /* SetArguments */,
    not_implemented /* GetHotkey */, not_implemented /* SetHotkey */,
    not_implemented /* GetShowCmd */, not_implemented /* SetShowCmd */,
    not_implemented /* GetIconLocation */, set_icon_location,
    not_implemented /* SetRelativePath */, not_implemented /* Resolve */, set_path,
};

/* IUnknown's three slots, then IPersistFile's six (GetClassID from IPersist first). */
static void *persist_file_vtbl[] = {
    file_query_interface, file_add_ref, file_release,
    not_implemented /* GetClassID */, not_implemented /* IsDirty */, not_implemented /* Load */,
    save, not_implemented /* SaveCompleted */, not_implemented /* GetCurFile */,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **result)
{
    (void)outer;
    (void)context;
    if (!result) return E_POINTER;
    *result = NULL;
    if (!same_guid(clsid, &CLSID_ShellLink)) return REGDB_E_CLASSNOTREG;
    ShellLink *link = calloc(1, sizeof(ShellLink));
    if (!link) return E_OUTOFMEMORY;
    link->shell_link_vtbl = shell_link_vtbl;
    link->persist_file_vtbl = persist_file_vtbl;
    link->refs = 1;
    HRESULT hr = query_interface(link, iid, result);
    release(link);
    return hr;
}
