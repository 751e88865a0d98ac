/*
 * Shared by the Windows-API stand-ins: Windows strings are UTF-16 (uint16_t units, not Linux's
 * 32-bit wchar_t); these turn them into UTF-8 for the file system and the terminal.
 */
#ifndef UTF16_H
#define UTF16_H
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Units up to the terminating NUL. */
static size_t utf16_length(const uint16_t *text)
{
    size_t length = 0;
    while (text && text[length]) length++;
    return length;
}

/* A malloc'd UTF-8 copy of `length` UTF-16 units; a lone surrogate becomes U+FFFD. */
static char *utf16_to_utf8(const uint16_t *text, size_t length)
{
    char *out = malloc(length * 3 + 1), *at = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c < 0x80) *at++ = (char)c;
        else if (c < 0x800) { *at++ = 0xC0 | (c >> 6); *at++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *at++ = 0xE0 | (c >> 12); *at++ = 0x80 | ((c >> 6) & 0x3F); *at++ = 0x80 | (c & 0x3F); }
        else { *at++ = 0xF0 | (c >> 18); *at++ = 0x80 | ((c >> 12) & 0x3F); *at++ = 0x80 | ((c >> 6) & 0x3F); *at++ = 0x80 | (c & 0x3F); }
    }
    *at = 0;
    return out;
}
#endif
