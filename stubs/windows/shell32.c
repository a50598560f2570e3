/* Stand-in for Windows' shell32.dll on Linux, built as libshell32.so beside the exe. It keeps the
   process's explicit AppUserModelID, extracts icons from a PE file's icon groups, and opens a
   property store on a file: a shell link (.lnk, MS-SHLLINK) keeps System.AppUserModel.ID in its
   property-store data block; any other file has no writable properties. */
#include <stdio.h>
#include <pthread.h>
#include "common.h"

#define S_OK 0
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define STG_E_ACCESSDENIED ((HRESULT)0x80030005)
#define NOT_FOUND ((HRESULT)0x80070002)
#define VT_EMPTY 0
#define VT_LPWSTR 31


/* ---- The process's explicit AppUserModelID (at most 128 characters, as on Windows). */
static WCHAR app_id[129];
static pthread_mutex_t app_id_lock = PTHREAD_MUTEX_INITIALIZER;

HRESULT SetCurrentProcessExplicitAppUserModelID(const WCHAR *id)
{
    if (!id || !*id || wide_length(id) > 128) return E_INVALIDARG;
    pthread_mutex_lock(&app_id_lock);
    memcpy(app_id, id, 2 * (wide_length(id) + 1));
    pthread_mutex_unlock(&app_id_lock);
    return S_OK;
}

/* The copy belongs to the caller, who frees it with CoTaskMemFree (free under Mono). */
HRESULT GetCurrentProcessExplicitAppUserModelID(WCHAR **id)
{
    pthread_mutex_lock(&app_id_lock);
    *id = app_id[0] ? wide_copy(app_id) : NULL;
    pthread_mutex_unlock(&app_id_lock);
    return *id ? S_OK : E_FAIL;
}

/* ---- Icons: group `index` of the file, at the shell's large (32) and small (16) sizes. */
static HANDLE group_icon(const Pe *pe, const uint8_t *group, uint32_t size, unsigned pixels)
{
    unsigned count = u16(group + 4), best = 0, distance = ~0u;
    for (unsigned i = 0; i < count && 6 + 14 * (i + 1) <= size; i++) {
        unsigned frame = group[6 + 14 * i] ? group[6 + 14 * i] : 256;
        unsigned gap = frame > pixels ? frame - pixels : pixels - frame;
        if (gap < distance) { distance = gap; best = i; }
    }
    const uint8_t *resource = distance == ~0u ? NULL : pe_find(pe, 3, u16(group + 6 + 14 * best + 12), 0);
    uint32_t length;
    const uint8_t *image = resource ? pe_data(pe, resource, &length) : NULL;
    return image ? icon_from_image(image, length) : NULL;
}

unsigned ExtractIconExW(const WCHAR *file, int index, HANDLE *large, HANDLE *small, unsigned icons)
{
    char *path = utf8(file);
    Pe pe;
    unsigned done = 0;
    int loaded = pe_load(path, &pe);
    free(path);
    for (; loaded && index >= 0 && done < icons; done++) {
        const uint8_t *resource = pe_find(&pe, 14, -1, index + done);
        uint32_t size;
        const uint8_t *group = resource ? pe_data(&pe, resource, &size) : NULL;
        if (!group || size < 6) break;
        if (large) large[done] = group_icon(&pe, group, size, 32);
        if (small) small[done] = group_icon(&pe, group, size, 16);
    }
    if (loaded) free(pe.data);
    return done;
}

/* ---- A property store on a file. */
typedef struct { uint8_t format[16]; DWORD id; } PROPERTYKEY;
typedef struct { uint16_t type, reserved[3]; void *value, *more; } PROPVARIANT;
static const uint8_t iid_unknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
static const uint8_t iid_store[16] = { 0xEB, 0x8E, 0x6D, 0x88, 0xF2, 0x8C, 0x46, 0x44, 0x8D, 0x02, 0xCD, 0xBA, 0x1D, 0xBD, 0xCF, 0x99 };
/* PKEY_AppUserModel_ID: {9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3}, 5. */
static const uint8_t app_model[16] = { 0x55, 0x28, 0x4C, 0x9F, 0x79, 0x9F, 0x39, 0x4B, 0xA8, 0xD0, 0xE1, 0xD4, 0x2D, 0xE1, 0xD5, 0xF3 };
static const uint8_t link_clsid[16] = { 0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
#define STORE_BLOCK 0xA0000009u

typedef struct {
    void **table; int references, writable;
    char *path; uint8_t *file; size_t size, extra; /* extra: where the link's ExtraData starts, 0 if no link */
    WCHAR *id;
} Store;

/* Where a shell link's ExtraData begins: after the header, the ID list, the LinkInfo and the
   strings that its flags announce; 0 when the file is not a shell link. */
static size_t extra_data(const uint8_t *file, size_t size)
{
    if (size < 0x4C + 4 || u32(file) != 0x4C || memcmp(file + 4, link_clsid, 16)) return 0;
    uint32_t flags = u32(file + 20);
    size_t at = 0x4C;
    if (flags & 1) at += 2 + (at + 2 <= size ? u16(file + at) : 0);
    if (flags & 2) at += at + 4 <= size ? u32(file + at) : size;
    for (uint32_t flag = 4; flag <= 0x40; flag <<= 1)
        if (flags & flag) at += 2 + (at + 2 <= size ? u16(file + at) * (flags & 0x80 ? 2 : 1) : size);
    return at + 4 <= size ? at : 0;
}

/* The AppUserModelID in the link's property-store block, if it holds one. */
static WCHAR *stored_id(const uint8_t *file, size_t size, size_t at)
{
    for (uint32_t block; at + 8 <= size && (block = u32(file + at)) >= 8 && at + block <= size; at += block) {
        if (u32(file + at + 4) != STORE_BLOCK) continue;
        size_t end = at + block;
        for (size_t storage = at + 8, length; storage + 24 <= end && (length = u32(file + storage)) >= 24; storage += length) {
            if (memcmp(file + storage + 8, app_model, 16)) continue;
            for (size_t value = storage + 24, n; value + 17 <= storage + length && (n = u32(file + value)) >= 17; value += n) {
                if (u32(file + value + 4) != 5 || u16(file + value + 9) != VT_LPWSTR) continue;
                size_t characters = u32(file + value + 13);
                if (!characters || value + 17 + 2 * characters > storage + length) return NULL;
                WCHAR *id = calloc(characters + 1, 2);
                for (size_t i = 0; i < characters; i++) id[i] = u16(file + value + 17 + 2 * i);
                return id;
            }
        }
    }
    return NULL;
}

static void put32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

/* Rewrites the link with the other ExtraData blocks kept and one property-store block that holds
   the AppUserModelID (none when it was removed). */
static HRESULT commit_link(Store *store)
{
    size_t characters = store->id ? wide_length(store->id) + 1 : 0, text = (2 * characters + 3) & ~(size_t)3;
    size_t value = 17 + text, block = 8 + 24 + value + 4 + 4;
    uint8_t *out = malloc(store->size + block + 4), *at = out + store->extra;
    memcpy(out, store->file, store->extra);
    for (size_t from = store->extra, length; from + 8 <= store->size && (length = u32(store->file + from)) >= 8
         && from + length <= store->size; from += length)
        if (u32(store->file + from + 4) != STORE_BLOCK) { memcpy(at, store->file + from, length); at += length; }
    if (store->id) {
        memset(at, 0, block);
        put32(at, block); put32(at + 4, STORE_BLOCK);
        put32(at + 8, 24 + value + 4); memcpy(at + 12, "1SPS", 4); memcpy(at + 16, app_model, 16);
        put32(at + 32, value); put32(at + 36, 5); at[41] = VT_LPWSTR; put32(at + 45, characters);
        for (size_t i = 0; i < characters; i++) { at[49 + 2 * i] = store->id[i]; at[50 + 2 * i] = store->id[i] >> 8; }
        at += block;
    }
    put32(at, 0);
    at += 4;
    char *temporary = malloc(strlen(store->path) + 5);
    sprintf(temporary, "%s.tmp", store->path);
    FILE *file = fopen(temporary, "wb");
    int written = file && fwrite(out, 1, at - out, file) == (size_t)(at - out);
    if (file && fclose(file)) written = 0;
    written = written && !rename(temporary, store->path);
    if (!written) remove(temporary);
    free(temporary); free(out);
    return written ? S_OK : STG_E_ACCESSDENIED;
}

static HRESULT query(Store *store, const uint8_t *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = memcmp(iid, iid_unknown, 16) && memcmp(iid, iid_store, 16) ? NULL : store;
    if (!*out) return E_NOINTERFACE;
    store->references++;
    return S_OK;
}
static DWORD add_ref(Store *store) { return ++store->references; }
static DWORD release(Store *store)
{
    int left = --store->references;
    if (!left) { free(store->path); free(store->file); free(store->id); free(store); }
    return left;
}
static HRESULT get_count(Store *store, DWORD *count) { *count = store->id ? 1 : 0; return S_OK; }
static HRESULT get_at(Store *store, DWORD index, PROPERTYKEY *key)
{
    if (!store->id || index) return E_INVALIDARG;
    memcpy(key->format, app_model, 16); key->id = 5;
    return S_OK;
}
static int app_model_key(const PROPERTYKEY *key) { return !memcmp(key->format, app_model, 16) && key->id == 5; }
/* The value belongs to the caller (PropVariantClear frees the string with CoTaskMemFree). */
static HRESULT get_value(Store *store, const PROPERTYKEY *key, PROPVARIANT *value)
{
    memset(value, 0, sizeof *value);
    if (app_model_key(key) && store->id) {
        value->type = VT_LPWSTR; value->value = wide_copy(store->id);
    }
    return S_OK;
}
static HRESULT set_value(Store *store, const PROPERTYKEY *key, const PROPVARIANT *value)
{
    if (!store->writable) return STG_E_ACCESSDENIED;
    if (!app_model_key(key) || (value->type != VT_LPWSTR && value->type != VT_EMPTY)) return E_INVALIDARG;
    free(store->id);
    store->id = NULL;
    if (value->type == VT_LPWSTR && value->value) store->id = wide_copy(value->value);
    return S_OK;
}
static HRESULT commit(Store *store)
{
    if (!store->writable) return STG_E_ACCESSDENIED;
    return store->extra ? commit_link(store) : E_FAIL;
}
static void *store_table[] = { query, add_ref, release, get_count, get_at, get_value, set_value, commit };

/* flags: GPS_READWRITE (2) opens the store for writing. */
HRESULT SHGetPropertyStoreFromParsingName(const WCHAR *name, void *context, int flags, const uint8_t *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(iid, iid_store, 16) && memcmp(iid, iid_unknown, 16)) return E_NOINTERFACE;
    Store *store = calloc(1, sizeof *store);
    store->table = store_table; store->references = 1; store->writable = (flags & 2) != 0;
    store->path = utf8(name);
    FILE *file = fopen(store->path, "rb");
    long size = -1;
    if (file && !fseek(file, 0, SEEK_END) && (size = ftell(file)) >= 0 && !fseek(file, 0, SEEK_SET)) {
        store->file = malloc(size + 1);
        if (fread(store->file, 1, size, file) != (size_t)size) size = -1;
    }
    if (file) fclose(file);
    if (size < 0) { release(store); return NOT_FOUND; }
    store->size = size;
    store->extra = extra_data(store->file, store->size);
    if (store->extra) store->id = stored_id(store->file, store->size, store->extra);
    *out = store;
    return S_OK;
}
