/*
 * Stands in for kernel32.dll's LocalFree on Linux: the blocks the shell32 stand-in hands out
 * (CommandLineToArgvW) are one malloc'd block each, so freeing is free(). Returns NULL, as
 * LocalFree does on success.
 */
#include <stdlib.h>

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
