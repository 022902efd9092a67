/* Stand-in for two native libraries that cannot be had here: the vendor's vectorising PDF library
   (pdfium.dll with LoadVectorizedPDF/FreeTextBuffer, called by PDFLoaderWrapper) and the native
   DWG/DGN vectoriser (DWGLoader.dll, called by DWGLoaderWrapper). It vectorises nothing: each load
   hands back the input file's own text as record stream 0 of a table of 100 streams, so that the
   record parser in LoadDWG runs on record files a test writes. Built as libpdfium.so and
   libDWGLoader.so, the names Mono probes for "pdfium.dll" and "DWGLoader.dll". */
#include <stdio.h>
#include <stdlib.h>

static char **load(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc(n + 1);
    char **table = calloc(100, sizeof(char *));
    text[fread(text, 1, n, f)] = 0;
    fclose(f);
    table[0] = text;
    return table;
}

char **LoadVectorizedPDF(const char *path) { return load(path); }
char **LoadVectorizedGeometry(const char *path, int a, int b, int c, int d) { return load(path); }
char **LoadGeometry(const char *path, int includeAllLayers) { return load(path); }
char **LoadDGNGeometry(const char *path) { return load(path); }
void FreeTextBuffer(void *buffer) { free(buffer); }
