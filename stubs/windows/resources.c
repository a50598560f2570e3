/* Reads the Win32 resources of a PE file (the exe's icon group and icon images), for the
   stand-ins of kernel32's FindResourceW/LoadResource and shell32's ExtractIconExW. */
#include <stdio.h>
#include "common.h"


/* The file offset of an address in the loaded image, or 0 outside every section. */
static uint32_t offset(const Pe *pe, uint32_t rva)
{
    for (unsigned i = 0; i < pe->count; i++) {
        const uint8_t *section = pe->sections + 40 * i;
        uint32_t base = u32(section + 12), raw = u32(section + 16);
        if (rva >= base && rva - base < raw) return u32(section + 20) + rva - base;
    }
    return 0;
}

int pe_load(const char *path, Pe *pe)
{
    FILE *file = fopen(path, "rb");
    long size;
    memset(pe, 0, sizeof *pe);
    if (!file) return 0;
    if (fseek(file, 0, SEEK_END) || (size = ftell(file)) < 0x40 || fseek(file, 0, SEEK_SET)
        || !(pe->data = malloc(size)) || fread(pe->data, 1, size, file) != (size_t)size) size = 0;
    fclose(file);
    pe->size = size;
    const uint8_t *d = pe->data;
    uint32_t nt = size ? u32(d + 0x3C) : 0, directory = 0, optional = 0;
    if (size && d[0] == 'M' && d[1] == 'Z' && nt + 24 <= pe->size && !memcmp(d + nt, "PE\0\0", 4)) {
        optional = u16(d + nt + 20);
        /* The resource directory is entry 2 of the data directories (PE32 or PE32+). */
        directory = (u16(d + nt + 24) == 0x20B ? 112 : 96) + 2 * 8;
        pe->count = u16(d + nt + 6);
        pe->sections = d + nt + 24 + optional;
    }
    if (directory + 8 <= optional && pe->sections + 40 * pe->count <= d + pe->size
        && (pe->root = offset(pe, u32(d + nt + 24 + directory))) && pe->root + 16 <= pe->size) return 1;
    free(pe->data);
    memset(pe, 0, sizeof *pe);
    return 0;
}

/* The entry of a resource directory with this integer id, or at this position when id is -1. */
static const uint8_t *entry(const Pe *pe, uint32_t directory, long id, unsigned index)
{
    const uint8_t *root = pe->data + pe->root;
    if (pe->root + directory + 16 > pe->size) return NULL;
    unsigned count = u16(root + directory + 12) + u16(root + directory + 14);
    for (unsigned i = 0; i < count && pe->root + directory + 24 + 8 * i <= pe->size; i++) {
        const uint8_t *e = root + directory + 16 + 8 * i;
        if (id < 0 ? i == index : !(u32(e) & 0x80000000u) && u32(e) == (uint32_t)id) return e;
    }
    return NULL;
}

/* Type, then name, then the first language: the resource's data entry (RVA and size). */
const uint8_t *pe_find(const Pe *pe, unsigned type, long id, unsigned index)
{
    const uint8_t *e = entry(pe, 0, type, 0);
    if (!e || !(u32(e + 4) & 0x80000000u)) return NULL;
    e = entry(pe, u32(e + 4) & 0x7FFFFFFF, id, index);
    if (!e || !(u32(e + 4) & 0x80000000u)) return NULL;
    e = entry(pe, u32(e + 4) & 0x7FFFFFFF, -1, 0);
    if (!e || (u32(e + 4) & 0x80000000u) || pe->root + u32(e + 4) + 16 > pe->size) return NULL;
    return pe->data + pe->root + u32(e + 4);
}

const uint8_t *pe_data(const Pe *pe, const uint8_t *resource, uint32_t *size)
{
    uint32_t at = offset(pe, u32(resource));
    *size = u32(resource + 4);
    return at && at + *size <= pe->size ? pe->data + at : NULL;
}
