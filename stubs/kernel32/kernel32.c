/*
 * Stand-in for kernel32.dll on Linux: only the two INI functions that
 * IniFileControl imports, GetPrivateProfileString and WritePrivateProfileString.
 * Built by Service64.csproj into libkernel32.so beside Service64.exe, where
 * Mono's DllImport("kernel32") finds it.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *load(const char *path, long *len)
{
	FILE *f = fopen(path, "rb");
	char *buf;

	*len = 0;
	if(!f)
		return NULL;
	fseek(f, 0, SEEK_END);
	*len = ftell(f);
	buf = malloc(*len + 1);
	rewind(f);
	*len = (long)fread(buf, 1, *len, f);
	buf[*len] = 0;
	fclose(f);
	return buf;
}

/* Text s[0..n) trimmed of blanks: its start, and its length in *n */
static const char *trim(const char *s, long *n)
{
	while(*n > 0 && isspace((unsigned char)*s))
		s++, (*n)--;
	while(*n > 0 && isspace((unsigned char)s[*n - 1]))
		(*n)--;
	return s;
}

static int same(const char *s, long n, const char *name)
{
	s = trim(s, &n);
	return (long)strlen(name) == n && strncasecmp(s, name, n) == 0;
}

/* Finds key in section: [*ks,*ke) is the key's line (-1 when absent), *ins is where
   a new key of the section goes. Returns 1 when the section exists. */
static int find(const char *buf, long len, const char *section, const char *key, long *ks, long *ke, long *ins)
{
	long pos = 0, end, n;
	int found = 0, in = 0;
	const char *p, *c;

	*ks = *ke = -1;
	for(; pos < len; pos = end + 1)
	{
		for(end = pos; end < len && buf[end] != '\n'; end++)
			;
		n = end - pos;
		p = trim(buf + pos, &n);
		if(n > 0 && *p == '[')
		{
			c = memchr(p, ']', n);
			in = c && same(p + 1, c - p - 1, section);
			found |= in;
		}
		else if(!in || n == 0)
			continue;
		else if((c = memchr(p, '=', n)) && same(p, c - p, key) && *ks < 0)
		{
			*ks = pos;
			for(*ke = end; *ke > pos && buf[*ke - 1] == '\r'; (*ke)--)
				;
		}
		if(in)
			*ins = end < len ? end + 1 : len;
	}
	return found;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *retVal, int size, const char *filePath)
{
	long len, ks, ke, ins, n;
	char *buf = load(filePath, &len);
	const char *val = def ? def : "";

	n = (long)strlen(val);
	if(buf && find(buf, len, section, key, &ks, &ke, &ins) && ks >= 0)
	{
		val = memchr(buf + ks, '=', ke - ks) + 1;
		n = ke - (val - buf);
		val = trim(val, &n);
	}
	if(n > size - 1)
		n = size - 1;
	memcpy(retVal, val, n);
	retVal[n] = 0;
	free(buf);
	return (int)n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filePath)
{
	long len, ks, ke, ins;
	char *buf = load(filePath, &len);
	FILE *f = fopen(filePath, "wb");
	int found = buf && find(buf, len, section, key, &ks, &ke, &ins);

	if(!f)
	{
		free(buf);
		return 0;
	}
	if(found && ks >= 0)
	{
		fwrite(buf, 1, ks, f);
		fprintf(f, "%s=%s", key, val);
		fwrite(buf + ke, 1, len - ke, f);
	}
	else
	{
		if(!found)
			ins = len;
		fwrite(buf, 1, ins, f);
		if(ins > 0 && buf[ins - 1] != '\n')
			fputc('\n', f);
		if(!found)
			fprintf(f, "[%s]\n", section);
		fprintf(f, "%s=%s\n", key, val);
		fwrite(buf + ins, 1, len - ins, f);
	}
	fclose(f);
	free(buf);
	return 1;
}
