/* Stand-in do spooler do Windows (winspool.drv) para src/DriverPrinter.cs; o Mono o carrega pelo
 * <dllmap> de stubs/GarlavelNFS-e.exe.config. Só as funções que o programa chama. Cada
 * OpenPrinter dá um handle; os bytes de WritePrinter formam o trabalho, que vai para o arquivo
 * da impressora (impressoras.h) quando o documento termina (EndDocPrinter), como no spooler:
 * trabalho não terminado não é impresso. Qualquer nome não vazio é uma impressora instalada.
 * Assinaturas como nos DllImports: no Linux x64 não há stdcall; BOOL e DWORD são int; o nome da
 * impressora (CharSet.Auto) e o DOC_INFO_1 (Ansi) chegam em char* UTF-8 (o Mono no Unix marshala
 * Auto como Ansi, e procura o nome exato, "OpenPrinter"). */
#include "impressoras.h"

typedef struct {
    char *pDocName;
    char *pOutputFile;
    char *pDatatype;
} DOC_INFO_1A;

typedef struct {
    char nome[256];
    int documento;
    char *dados;
    size_t tamanho;
} Impressora;

int OpenPrinter(const char *pPrinterName, void **phPrinter, void *pDefault)
{
    Impressora *p;

    if (phPrinter == NULL)
        return 0;
    *phPrinter = NULL;
    if (pPrinterName == NULL || *pPrinterName == '\0')
        return 0;
    p = calloc(1, sizeof *p);
    snprintf(p->nome, sizeof p->nome, "%s", pPrinterName);
    *phPrinter = p;
    return 1;
}

int StartDocPrinterA(void *hPrinter, int level, DOC_INFO_1A *pDocInfo)
{
    Impressora *p = hPrinter;

    if (p == NULL || p->documento || level != 1 || pDocInfo == NULL)
        return 0;
    p->documento = 1;
    p->tamanho = 0;
    return 1;
}

int StartPagePrinter(void *hPrinter)
{
    Impressora *p = hPrinter;
    return p != NULL && p->documento;
}

int WritePrinter(void *hPrinter, const void *pBuf, int cbBuf, int *pcWritten)
{
    Impressora *p = hPrinter;
    char *novo;

    if (pcWritten != NULL)
        *pcWritten = 0;
    if (p == NULL || !p->documento || cbBuf < 0)
        return 0;
    novo = realloc(p->dados, p->tamanho + cbBuf + 1);
    if (novo == NULL)
        return 0;
    p->dados = novo;
    memcpy(p->dados + p->tamanho, pBuf, cbBuf);
    p->tamanho += cbBuf;
    if (pcWritten != NULL)
        *pcWritten = cbBuf;
    return 1;
}

int EndPagePrinter(void *hPrinter)
{
    Impressora *p = hPrinter;
    return p != NULL && p->documento;
}

int EndDocPrinter(void *hPrinter)
{
    Impressora *p = hPrinter;
    int ok;

    if (p == NULL || !p->documento)
        return 0;
    ok = gravar(p->nome, p->dados, p->tamanho);
    p->documento = 0;
    p->tamanho = 0;
    return ok;
}

int ClosePrinter(void *hPrinter)
{
    Impressora *p = hPrinter;

    if (p == NULL)
        return 0;
    free(p->dados);
    free(p);
    return 1;
}
