/*
 * Stands in for user32.dll's MessageBoxW on Linux: there is no message box here, so the caption
 * and text are written to standard error and the box "answers" IDOK at once.
 */
#include <stdio.h>
#include "utf16.h"

int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)owner; (void)type;
    char *said = utf16_to_utf8(text, utf16_length(text));
    char *title = utf16_to_utf8(caption, utf16_length(caption));
    fprintf(stderr, "[%s] %s\n", title, said);
    fflush(stderr);
    free(said);
    free(title);
    return 1; /* IDOK */
}
