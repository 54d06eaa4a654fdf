/* Shared by the Windows stand-ins: UTF-16 strings, as Mono passes CharSet.Unicode strings. */
#include <stddef.h>
#include <stdint.h>

/* UTF-16 to UTF-8. */
static void to_utf8(const uint16_t *text, size_t length, char *out, size_t size) {
  size_t o = 0;
  for (size_t i = 0; i < length && text[i] && o + 4 < size; i++) {
    uint32_t c = text[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
    if (c < 0x80) out[o++] = (char)c;
    else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
    else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
  }
  out[o] = 0;
}

static size_t utf16_length(const uint16_t *text) { size_t n = 0; while (text[n]) n++; return n; }
