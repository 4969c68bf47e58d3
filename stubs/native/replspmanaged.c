/*
 * Stand-in for Windows' string loader (LoadStringW, FreeLibrary) and the product's
 * resource-DLL loader (InitSharedBins, SharedLoadResourceDLL) that the Module externs
 * (Microsoft.SqlServer.Replication/Module.cs) call. The "resource DLL" is the plain data
 * file replres.txt beside this library: one message a line, "<id><TAB><text>" in FormatMessage syntax, UTF-8;
 * lines starting with '#' are comments.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned short WCHAR;

struct message
{
	unsigned int id;
	char *text;
};

struct resource_module
{
	struct message *messages;
	size_t count;
};

int InitSharedBins(void)
{
	return 0;
}

struct resource_module *SharedLoadResourceDLL(void)
{
	Dl_info info;
	char path[4096], line[8192];
	struct resource_module *module;
	FILE *file;
	char *slash;

	if (!dladdr((void *)SharedLoadResourceDLL, &info) || info.dli_fname == NULL || strlen(info.dli_fname) >= sizeof(path) - 16)
		return NULL;
	strcpy(path, info.dli_fname);
	slash = strrchr(path, '/');
	strcpy(slash ? slash + 1 : path, "replres.txt");

	file = fopen(path, "r");
	if (file == NULL)
		return NULL;
	module = calloc(1, sizeof(*module));
	while (fgets(line, sizeof(line), file) != NULL)
	{
		char *tab = strchr(line, '\t');
		size_t length;

		if (line[0] == '#' || tab == NULL)
			continue;
		length = strcspn(tab + 1, "\r\n");
		tab[1 + length] = '\0';
		module->messages = realloc(module->messages, (module->count + 1) * sizeof(struct message));
		module->messages[module->count].id = (unsigned int)strtoul(line, NULL, 10);
		module->messages[module->count].text = strdup(tab + 1);
		module->count++;
	}
	fclose(file);
	return module;
}

/* Copies message id as UTF-16 into buffer (bufferMax characters with the terminator); returns its length, 0 when there is none. */
int LoadStringW(struct resource_module *module, unsigned int id, WCHAR *buffer, int bufferMax)
{
	size_t i;

	if (module == NULL || buffer == NULL || bufferMax <= 0)
		return 0;
	for (i = 0; i < module->count; i++)
	{
		const unsigned char *p = (const unsigned char *)module->messages[i].text;
		int length = 0;

		if (module->messages[i].id != id)
			continue;
		while (*p && length < bufferMax - 1)
		{
			unsigned int c = *p++;
			int more = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;

			if (more)
				c &= 0x3f >> more;
			while (more-- && (*p & 0xc0) == 0x80)
				c = (c << 6) | (*p++ & 0x3f);
			if (c >= 0x10000)
			{
				if (length >= bufferMax - 2)
					break;
				c -= 0x10000;
				buffer[length++] = (WCHAR)(0xd800 | (c >> 10));
				c = 0xdc00 | (c & 0x3ff);
			}
			buffer[length++] = (WCHAR)c;
		}
		buffer[length] = 0;
		return length;
	}
	buffer[0] = 0;
	return 0;
}

int FreeLibrary(struct resource_module *module)
{
	size_t i;

	if (module == NULL)
		return 0;
	for (i = 0; i < module->count; i++)
		free(module->messages[i].text);
	free(module->messages);
	free(module);
	return 1;
}
