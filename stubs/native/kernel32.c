/* Stand-in for kernel32.dll's LocalFree, built as libkernel32.so for Mono: it frees the block that
   the shell32 stand-in's CommandLineToArgvW allocated with malloc. */
#include <stdlib.h>

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
