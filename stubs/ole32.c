/* Stand-in for the Windows DLL ole32.dll, so Setup's shortcuts can be made under Mono off Windows.
   CoCreateInstance makes one class only, the Shell's link object, and that object answers for
   IUnknown, IShellLinkW and IPersistFile. It keeps the target and working folder that it is
   given, and Save writes them as a small UTF-8 text file in place of a real .lnk file. Every
   other method returns E_NOTIMPL. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stddef.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef void (*Slot)(void);

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define PATH_NOT_FOUND ((HRESULT)0x80070003)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID ShellLinkClass = {0x00021401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IUnknownId = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IShellLinkWId = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IPersistFileId = {0x0000010B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

/* One object with two interface pointers: the IShellLinkW one doubles as its IUnknown. */
typedef struct {
    const Slot *shell;
    const Slot *persist;
    uint32_t refs;
    uint16_t *path, *folder;
} Link;

static Link *FromShell(void *self) { return (Link *)self; }
static Link *FromPersist(void *self) { return (Link *)((char *)self - offsetof(Link, persist)); }

static uint32_t AddRefLink(Link *link) { return __atomic_add_fetch(&link->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t ReleaseLink(Link *link) {
    uint32_t left = __atomic_sub_fetch(&link->refs, 1, __ATOMIC_SEQ_CST);
    if (left == 0) { free(link->path); free(link->folder); free(link); }
    return left;
}

static HRESULT QueryLink(Link *link, const GUID *iid, void **out) {
    if (!memcmp(iid, &IUnknownId, sizeof(GUID)) || !memcmp(iid, &IShellLinkWId, sizeof(GUID))) *out = &link->shell;
    else if (!memcmp(iid, &IPersistFileId, sizeof(GUID))) *out = &link->persist;
    else { *out = NULL; return E_NOINTERFACE; }
    AddRefLink(link);
    return S_OK;
}

/* Copies a UTF-16 string that the caller owns only for the length of the call. */
static HRESULT Keep(uint16_t **slot, const uint16_t *text) {
    size_t n = 0;
    while (text[n]) n++;
    uint16_t *copy = malloc((n + 1) * sizeof(uint16_t));
    if (!copy) return E_OUTOFMEMORY;
    memcpy(copy, text, (n + 1) * sizeof(uint16_t));
    free(*slot);
    *slot = copy;
    return S_OK;
}

/* Returns UTF-16 as a new UTF-8 string, joining surrogate pairs; the caller frees it. */
static char *Utf8(const uint16_t *text) {
    char *out = NULL;
    size_t size = 0;
    FILE *file = open_memstream(&out, &size);
    for (; text && *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) fputc(c, file);
        else if (c < 0x800) { fputc(0xC0 | c >> 6, file); fputc(0x80 | (c & 0x3F), file); }
        else if (c < 0x10000) { fputc(0xE0 | c >> 12, file); fputc(0x80 | (c >> 6 & 0x3F), file); fputc(0x80 | (c & 0x3F), file); }
        else { fputc(0xF0 | c >> 18, file); fputc(0x80 | (c >> 12 & 0x3F), file); fputc(0x80 | (c >> 6 & 0x3F), file); fputc(0x80 | (c & 0x3F), file); }
    }
    fclose(file);
    return out;
}

static HRESULT ShellQuery(void *self, const GUID *iid, void **out) { return QueryLink(FromShell(self), iid, out); }
static uint32_t ShellAddRef(void *self) { return AddRefLink(FromShell(self)); }
static uint32_t ShellRelease(void *self) { return ReleaseLink(FromShell(self)); }
static HRESULT SetWorkingDirectory(void *self, const uint16_t *folder) { return Keep(&FromShell(self)->folder, folder); }
static HRESULT SetPath(void *self, const uint16_t *path) { return Keep(&FromShell(self)->path, path); }

static HRESULT PersistQuery(void *self, const GUID *iid, void **out) { return QueryLink(FromPersist(self), iid, out); }
static uint32_t PersistAddRef(void *self) { return AddRefLink(FromPersist(self)); }
static uint32_t PersistRelease(void *self) { return ReleaseLink(FromPersist(self)); }

static HRESULT Save(void *self, const uint16_t *name, int32_t remember) {
    Link *link = FromPersist(self);
    char *path = Utf8(name), *target = Utf8(link->path), *folder = Utf8(link->folder);
    FILE *file = fopen(path, "w");
    HRESULT result = file ? S_OK : PATH_NOT_FOUND;
    (void)remember;
    if (file) { fprintf(file, "Target=%s\nWorkingDirectory=%s\n", target, folder); fclose(file); }
    free(path); free(target); free(folder);
    return result;
}

/* On x86-64 the caller clears its own arguments, so one slot serves every method whatever it
   takes. */
static HRESULT NotImplemented(void) { return E_NOTIMPL; }

#define NI (Slot)NotImplemented
/* IUnknown, then IShellLinkW from GetPath to SetPath in vtable order. */
static const Slot ShellSlots[] = {(Slot)ShellQuery, (Slot)ShellAddRef, (Slot)ShellRelease, NI, NI, NI, NI, NI, NI,
    (Slot)SetWorkingDirectory, NI, NI, NI, NI, NI, NI, NI, NI, NI, NI, (Slot)SetPath};
/* IUnknown, then GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static const Slot PersistSlots[] = {(Slot)PersistQuery, (Slot)PersistAddRef, (Slot)PersistRelease, NI, NI, NI, (Slot)Save, NI, NI};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
    (void)outer; (void)context;
    *out = NULL;
    if (memcmp(clsid, &ShellLinkClass, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    Link *link = calloc(1, sizeof(Link));
    if (!link) return E_OUTOFMEMORY;
    link->shell = ShellSlots; link->persist = PersistSlots; link->refs = 1;
    HRESULT result = QueryLink(link, iid, out);
    ReleaseLink(link);
    return result;
}
