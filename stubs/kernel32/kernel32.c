/* Stand-in for kernel32's GetPrivateProfileStringW, the one kernel32 function the COM server
 * calls; kernel32 itself is not rebuilt. It reads the ini file: "[section]" lines and "key=value"
 * lines, section and key matched without regard to case, the value trimmed. Strings are UTF-16
 * as the caller passes them (CharSet.Unicode); the file is read as UTF-8.
 * Build: gcc -shared -fPIC -o libkernel32.so kernel32.c */
#include <ctype.h>
#include <iconv.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <uchar.h>

static size_t length16(const char16_t *s)
{
	size_t n = 0;
	while (s[n]) n++;
	return n;
}

/* Converts between UTF-8 and UTF-16 into out (size bytes, 0 added); returns the bytes written. */
static size_t convert(const char *to, const char *from, const void *in, size_t inBytes, void *out, size_t size, size_t zero)
{
	iconv_t cd = iconv_open(to, from);
	char *src = (char *)in, *dst = out;
	size_t left = size - zero;
	iconv(cd, &src, &inBytes, &dst, &left);
	iconv_close(cd);
	memset(dst, 0, zero);
	return dst - (char *)out;
}

static char *trim(char *s)
{
	char *end = s + strlen(s);
	while (isspace((unsigned char)*s)) s++;
	while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
	return s;
}

int GetPrivateProfileStringW(const char16_t *section, const char16_t *key, const char16_t *def, char16_t *retVal, int size, const char16_t *filePath)
{
	char path[4096], wantSection[1024], wantKey[1024], line[4096], value[4096] = "";
	int found = 0, inSection = 0;
	if (size <= 0) return 0;
	convert("UTF-8", "UTF-16LE", filePath, length16(filePath) * 2, path, sizeof path, 1);
	convert("UTF-8", "UTF-16LE", section, length16(section) * 2, wantSection, sizeof wantSection, 1);
	convert("UTF-8", "UTF-16LE", key, length16(key) * 2, wantKey, sizeof wantKey, 1);
	FILE *file = fopen(path, "r");
	while (file && found == 0 && fgets(line, sizeof line, file))
	{
		char *text = trim(line), *equals = strchr(text, '=');
		if (*text == '[')
		{
			char *close = strchr(text, ']');
			if (close) *close = 0;
			inSection = strcasecmp(trim(text + 1), wantSection) == 0;
		}
		else if (inSection && equals)
		{
			*equals = 0;
			if (strcasecmp(trim(text), wantKey) == 0)
			{
				strcpy(value, trim(equals + 1));
				found = 1;
			}
		}
	}
	if (file) fclose(file);
	if (found)
	{
		return convert("UTF-16LE", "UTF-8", value, strlen(value), retVal, size * 2, 2) / 2;
	}
	if (def == NULL) def = u"";
	size_t n = length16(def);
	if (n > (size_t)size - 1) n = size - 1;
	memcpy(retVal, def, n * 2);
	retVal[n] = 0;
	return n;
}
