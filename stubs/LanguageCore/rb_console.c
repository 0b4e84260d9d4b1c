/* Stand-in for the host program's console runtime, which the host appends to the C that a
   language core generates. It defines the rb_console_* functions that the generated C declares. */
#include <stdio.h>
#include <string.h>

static void rb_console_write_text(const char *text) { fputs(text, stdout); }

static void rb_console_newline(void) { putchar('\n'); }

/* Reads one line into buffer without its line ending; a longer line is cut to capacity - 1 bytes
   and the rest of it is skipped. Returns 0 at end of input. */
static int rb_console_read_line(char *buffer, size_t capacity)
{
    if (!fgets(buffer, (int)capacity, stdin)) return 0;
    size_t length = strcspn(buffer, "\r\n");
    if (!buffer[length]) { int c; while ((c = getchar()) != EOF && c != '\n') {} }
    buffer[length] = 0;
    return 1;
}
