/* Stand-in da DLL da Daruma (DarumaFrameWork.dll) para src/DriverDaruma.cs; o Mono o carrega pelo
 * <dllmap> de stubs/GarlavelNFS-e.exe.config. Só as funções que o programa chama. O texto (com as
 * tags da Daruma, que a impressora interpreta) vai para o arquivo da porta registrada
 * (impressoras.h), convertido de volta para a página de código ANSI; as chamadas sem texto ficam
 * registradas como "[Nome(argumentos)]". Qualquer porta não vazia serve. Assinaturas como nos
 * DllImports (Ansi, cdecl no Linux x64): int e char*. */
#include "impressoras.h"

static char fProduto[64];
static char fPorta[256];

int eDefinirProduto_Daruma(const char *sProduto)
{
    if (sProduto == NULL || *sProduto == '\0' || strlen(sProduto) >= sizeof fProduto)
        return 0;
    ansi(sProduto, -1, fProduto);
    return 1;
}

int regPortaComunicacao_DUAL_DarumaFramework(const char *stParametro)
{
    char chamada[400];

    if (stParametro == NULL || *stParametro == '\0' || strcmp(fProduto, "DUAL") != 0)
        return 0;
    ansi(stParametro, -1, fPorta);
    snprintf(chamada, sizeof chamada, "eDefinirProduto_Daruma(%s)][regPortaComunicacao_DUAL_DarumaFramework(%s)", fProduto, fPorta);
    registrar(fPorta, chamada);
    return 1;
}

int regVelocidade_DUAL_DarumaFramework(const char *stParametro)
{
    char chamada[128];

    if (fPorta[0] == '\0' || stParametro == NULL)
        return 0;
    snprintf(chamada, sizeof chamada, "regVelocidade_DUAL_DarumaFramework(%.60s)", stParametro);
    registrar(fPorta, chamada);
    return 1;
}

/* iTam 0: o texto todo; senão os primeiros iTam caracteres. */
int iImprimirTexto_DUAL_DarumaFramework(const char *stTexto, int iTam)
{
    char *bytes;
    int ok;

    if (fPorta[0] == '\0' || stTexto == NULL || iTam < 0)
        return 0;
    bytes = malloc(strlen(stTexto) + 1);
    ok = gravar(fPorta, bytes, ansi(stTexto, iTam == 0 || (size_t)iTam > strlen(stTexto) ? -1 : iTam, bytes));
    free(bytes);
    return ok;
}

int iConfigurarGuilhotina_DUAL_DarumaFramework(int iHabilitar, int iQtdeLinha)
{
    char chamada[96];

    if (fPorta[0] == '\0')
        return 0;
    snprintf(chamada, sizeof chamada, "iConfigurarGuilhotina_DUAL_DarumaFramework(%d,%d)", iHabilitar, iQtdeLinha);
    registrar(fPorta, chamada);
    return 1;
}
