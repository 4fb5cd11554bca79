/* Stand-in for the KERNEL32.DLL resource functions that src/Resources.cs calls, which this system
 * lacks: they read and rewrite the resource section of PE files. Mono maps kernel32 to __Internal,
 * where these are found once the library is preloaded (LD_PRELOAD). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
	uint8_t *data;
	long size;
} Image;

/* A resource's type, name or language: a length-prefixed UTF-16 name where str is set, else id. */
typedef struct
{
	const uint8_t *str;
	uint32_t id;
} Key;

typedef struct
{
	Key key[3];
	const uint8_t *data;
	uint32_t size;
	int owned;
} Entry;

typedef struct
{
	char *path;
	Image image;
	Entry *entries;
	int count;
} Update;

static uint32_t u16(const uint8_t *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const uint8_t *p) { return u16(p) | u16(p + 2) << 16; }
static void w32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }
static uint32_t align(uint32_t value, uint32_t alignment) { return (value + alignment - 1) / alignment * alignment; }

static uint8_t *coff(const Image *image) { return image->data + u32(image->data + 0x3C) + 4; }
static uint8_t *optional(const Image *image) { return coff(image) + 20; }
static uint8_t *sections(const Image *image) { return optional(image) + u16(coff(image) + 16); }
static uint8_t *directory(const Image *image, int index) { return optional(image) + (u16(optional(image)) == 0x20b ? 112 : 96) + 8 * index; }

/* The section holding the address, or NULL. */
static uint8_t *section(const Image *image, uint32_t rva)
{
	uint8_t *s = sections(image);
	for (uint32_t i = 0; i < u16(coff(image) + 2); i++, s += 40)
		if (rva >= u32(s + 12) && rva < u32(s + 12) + (u32(s + 8) > u32(s + 16) ? u32(s + 8) : u32(s + 16)))
			return s;
	return NULL;
}

static uint8_t *at(const Image *image, uint32_t rva)
{
	uint8_t *s = section(image, rva);
	return s ? image->data + rva - u32(s + 12) + u32(s + 20) : NULL;
}

static uint8_t *resources(const Image *image)
{
	return u32(directory(image, 2)) ? at(image, u32(directory(image, 2))) : NULL;
}

static char *utf8(const uint16_t *s)
{
	size_t n = 0;
	while (s[n])
		n++;
	char *out = malloc(n * 3 + 1), *p = out;
	for (size_t i = 0; i < n; i++)
	{
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80)
			*p++ = c;
		else
		{
			int extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
			*p++ = (0xFF << (7 - extra)) | c >> 6 * extra;
			while (extra--)
				*p++ = 0x80 | (c >> 6 * extra & 0x3F);
		}
	}
	*p = 0;
	return out;
}

static int load(const uint16_t *name, Image *image, char **path)
{
	*path = utf8(name);
	FILE *file = fopen(*path, "rb");
	if (!file)
		return 0;
	fseek(file, 0, SEEK_END);
	image->size = ftell(file);
	rewind(file);
	image->data = malloc(image->size + 1);
	int ok = fread(image->data, 1, image->size, file) == (size_t)image->size && image->size > 0x40 &&
		!memcmp(image->data, "MZ", 2) && u32(image->data + 0x3C) + 0x100 < (uint32_t)image->size &&
		!memcmp(coff(image) - 4, "PE\0\0", 4);
	fclose(file);
	return ok;
}

void *LoadLibraryExW(const uint16_t *name, void *file, uint32_t flags)
{
	Image *image = calloc(1, sizeof(Image));
	char *path;
	int ok = load(name, image, &path);
	free(path);
	if (!ok)
	{
		free(image->data);
		free(image);
		return NULL;
	}
	return image;
}

int FreeLibrary(Image *image)
{
	if (image)
		free(image->data);
	free(image);
	return 1;
}

/* The entry of the resource directory at offset whose id is id, or NULL. */
static const uint8_t *child(const uint8_t *root, uint32_t offset, uint32_t id)
{
	const uint8_t *table = root + (offset & 0x7FFFFFFF);
	for (uint32_t i = 0; i < u16(table + 12) + u16(table + 14); i++)
		if (u32(table + 16 + 8 * i) == id)
			return table + 16 + 8 * i;
	return NULL;
}

/* Returns the resource's data entry: its address, then its size. */
void *FindResourceW(Image *image, uint32_t name, uint32_t type)
{
	const uint8_t *root = image ? resources(image) : NULL, *entry;
	if (!root || !(entry = child(root, 0, type)) || !(entry = child(root, u32(entry + 4), name)))
		return NULL;
	/* The first language there is taken. */
	const uint8_t *languages = root + (u32(entry + 4) & 0x7FFFFFFF);
	return u16(languages + 12) + u16(languages + 14) ? (void *)(root + u32(languages + 20)) : NULL;
}

uint32_t SizeofResource(Image *image, const uint8_t *resource)
{
	return resource ? u32(resource + 4) : 0;
}

void *LoadResource(Image *image, const uint8_t *resource)
{
	return resource ? at(image, u32(resource)) : NULL;
}

/* Names come before ids, as the resource directory orders them. */
static int compare(const Key *a, const Key *b)
{
	if (!a->str != !b->str)
		return a->str ? -1 : 1;
	if (!a->str)
		return a->id < b->id ? -1 : a->id > b->id;
	uint32_t length = u16(a->str) < u16(b->str) ? u16(a->str) : u16(b->str);
	for (uint32_t i = 1; i <= length; i++)
		if (u16(a->str + 2 * i) != u16(b->str + 2 * i))
			return u16(a->str + 2 * i) < u16(b->str + 2 * i) ? -1 : 1;
	return (int)u16(a->str) - (int)u16(b->str);
}

static int compareEntries(const void *a, const void *b)
{
	int result = 0;
	for (int level = 0; level < 3 && !result; level++)
		result = compare(&((const Entry *)a)->key[level], &((const Entry *)b)->key[level]);
	return result;
}

/* Adds the entry, or replaces the one with the same type, name and language. */
static void put(Update *update, Entry entry)
{
	int i = 0;
	while (i < update->count && compareEntries(&entry, &update->entries[i]))
		i++;
	if (i == update->count)
		update->entries = realloc(update->entries, ++update->count * sizeof(Entry));
	else if (update->entries[i].owned)
		free((void *)update->entries[i].data);
	update->entries[i] = entry;
}

static void collect(Update *update, const uint8_t *root, uint32_t offset, int level, Entry *entry)
{
	const uint8_t *table = root + (offset & 0x7FFFFFFF);
	for (uint32_t i = 0; i < u16(table + 12) + u16(table + 14); i++)
	{
		const uint8_t *item = table + 16 + 8 * i;
		entry->key[level].str = u32(item) & 0x80000000 ? root + (u32(item) & 0x7FFFFFFF) : NULL;
		entry->key[level].id = u32(item);
		if (level < 2)
			collect(update, root, u32(item + 4), level + 1, entry);
		else
		{
			entry->data = at(&update->image, u32(root + u32(item + 4)));
			entry->size = u32(root + u32(item + 4) + 4);
			put(update, *entry);
		}
	}
}

void *BeginUpdateResourceW(const uint16_t *name, int deleteExisting)
{
	Update *update = calloc(1, sizeof(Update));
	if (!load(name, &update->image, &update->path))
	{
		free(update->image.data);
		free(update->path);
		free(update);
		return NULL;
	}
	const uint8_t *root = resources(&update->image);
	Entry entry = { 0 };
	if (root && !deleteExisting)
		collect(update, root, 0, 0, &entry);
	return update;
}

int UpdateResourceW(Update *update, uint32_t type, uint32_t name, uint16_t language, const void *data, uint32_t size)
{
	Entry entry = { { { NULL, type }, { NULL, name }, { NULL, language } }, malloc(size + 1), size, 1 };
	memcpy((void *)entry.data, data, size);
	put(update, entry);
	return 1;
}

typedef struct
{
	uint8_t *out;
	uint32_t tables, strings, dataEntries, data, rva;
} Layout;

/* Writes the directory of the entries at this level and those below it; returns its offset. */
static uint32_t build(Layout *layout, const Entry *entries, int count, int level)
{
	uint32_t table = layout->tables, groups = 0, named = 0;
	for (int i = 0; i < count; i++)
		if (!i || compare(&entries[i].key[level], &entries[i - 1].key[level]))
		{
			groups++;
			named += entries[i].key[level].str != NULL;
		}
	w32(layout->out + table + 12, named | (groups - named) << 16);
	layout->tables += 16 + 8 * groups;
	for (int i = 0, group = 0, next; i < count; i = next, group++)
	{
		for (next = i + 1; next < count && !compare(&entries[next].key[level], &entries[i].key[level]); next++)
			;
		uint8_t *item = layout->out + table + 16 + 8 * group;
		const Key *key = &entries[i].key[level];
		if (key->str)
		{
			memcpy(layout->out + layout->strings, key->str, 2 + 2 * u16(key->str));
			w32(item, 0x80000000 | layout->strings);
			layout->strings += align(2 + 2 * u16(key->str), 4);
		}
		else
			w32(item, key->id);
		if (level < 2)
			w32(item + 4, 0x80000000 | build(layout, entries + i, next - i, level + 1));
		else
		{
			w32(item + 4, layout->dataEntries);
			w32(layout->out + layout->dataEntries, layout->rva + layout->data);
			w32(layout->out + layout->dataEntries + 4, entries[i].size);
			layout->dataEntries += 16;
			memcpy(layout->out + layout->data, entries[i].data, entries[i].size);
			layout->data += align(entries[i].size, 8);
		}
	}
	return table;
}

/* Rebuilds the resource section in place and moves the sections after it, as the headers have no
 * room for another section. */
static int rewrite(Update *update)
{
	Image *image = &update->image;
	uint8_t *header = optional(image), *rsrc = NULL, *s = sections(image);
	for (uint32_t i = 0; i < u16(coff(image) + 2); i++, s += 40)
		if (!memcmp(s, ".rsrc", 6))
			rsrc = s;
	if (u32(directory(image, 2)))
		rsrc = section(image, u32(directory(image, 2)));
	if (!rsrc)
		return 0;

	qsort(update->entries, update->count, sizeof(Entry), compareEntries);
	uint32_t strings = 16 + 72 * update->count, dataEntries = strings, size = 0;
	for (int i = 0; i < update->count; i++)
	{
		for (int level = 0; level < 3; level++)
			if (update->entries[i].key[level].str)
				dataEntries += align(2 + 2 * u16(update->entries[i].key[level].str), 4);
		size += align(update->entries[i].size, 8);
	}
	uint32_t address = u32(rsrc + 12), start = u32(rsrc + 20), oldRaw = u32(rsrc + 16);
	Layout layout = { NULL, 0, strings, dataEntries, align(dataEntries + 16 * update->count, 8), address };
	size += layout.data;
	uint32_t raw = align(size, u32(header + 36));
	layout.out = calloc(1, raw);
	build(&layout, update->entries, update->count, 0);

	uint32_t oldEnd = address + align(u32(rsrc + 8), u32(header + 32));
	uint32_t newEnd = address + align(size, u32(header + 32)), moved = newEnd > oldEnd ? newEnd - oldEnd : 0;
	for (s = sections(image); s < sections(image) + 40 * u16(coff(image) + 2); s += 40)
		if (u32(s + 12) > address)
		{
			w32(s + 12, u32(s + 12) + moved);
			if (u32(s + 20))
				w32(s + 20, u32(s + 20) + raw - oldRaw);
		}
	uint8_t *directories = directory(image, 0);
	for (uint32_t i = 0; i < u32(directories - 4); i++)
		if (i == 4 && u32(directories + 8 * i) >= start + oldRaw)
			/* The certificate table is given by file offset. */
			w32(directories + 8 * i, u32(directories + 8 * i) + raw - oldRaw);
		else if (i != 4 && u32(directories + 8 * i) >= oldEnd)
			w32(directories + 8 * i, u32(directories + 8 * i) + moved);
	w32(directory(image, 2), address);
	w32(directory(image, 2) + 4, size);
	w32(rsrc + 8, size);
	w32(rsrc + 16, raw);
	w32(header + 56, u32(header + 56) + moved);

	FILE *file = fopen(update->path, "wb");
	int ok = file && fwrite(image->data, 1, start, file) == start && fwrite(layout.out, 1, raw, file) == raw &&
		fwrite(image->data + start + oldRaw, 1, image->size - start - oldRaw, file) == (size_t)(image->size - start - oldRaw);
	if (file)
		ok = !fclose(file) && ok;
	free(layout.out);
	return ok;
}

int EndUpdateResourceW(Update *update, int discard)
{
	int ok = discard || rewrite(update);
	for (int i = 0; i < update->count; i++)
		if (update->entries[i].owned)
			free((void *)update->entries[i].data);
	free(update->entries);
	free(update->image.data);
	free(update->path);
	free(update);
	return ok;
}
