/* Stand-in da DLL da Bematech (MP2032.dll) para src/DriverBematech.cs; o Mono o carrega pelo
 * <dllmap> de stubs/GarlavelNFS-e.exe.config. Só as funções que o programa chama. O texto e os
 * comandos vão para o arquivo da porta aberta por IniciaPorta (impressoras.h), convertidos de
 * volta para a página de código ANSI; as chamadas sem bytes ficam registradas como
 * "[Nome(argumentos)]". Qualquer porta não vazia abre. Assinaturas como nos DllImports (Ansi,
 * cdecl no Linux x64): int e char*. */
#include "impressoras.h"

static int fModelo = -1;
static char fPorta[256];

int ConfiguraModeloImpressora(int model)
{
    fModelo = model;
    return 1;
}

int IniciaPorta(const char *porta)
{
    char chamada[400];

    if (porta == NULL || *porta == '\0')
        return 0;
    ansi(porta, -1, fPorta);
    snprintf(chamada, sizeof chamada, "ConfiguraModeloImpressora(%d)][IniciaPorta(%s)", fModelo, fPorta);
    registrar(fPorta, chamada);
    return 1;
}

int FechaPorta(void)
{
    if (fPorta[0] == '\0')
        return 0;
    registrar(fPorta, "FechaPorta()");
    fPorta[0] = '\0';
    return 1;
}

int ComandoTX(const char *comando, int tComando)
{
    char *bytes;
    int ok;

    if (fPorta[0] == '\0' || comando == NULL || tComando < 0)
        return 0;
    bytes = malloc(strlen(comando) + tComando + 1);
    ansi(comando, tComando, bytes);
    ok = gravar(fPorta, bytes, tComando);
    free(bytes);
    return ok;
}

int BematechTX(const char *texto)
{
    char *bytes;
    int ok;

    if (fPorta[0] == '\0' || texto == NULL)
        return 0;
    bytes = malloc(strlen(texto) + 1);
    ok = gravar(fPorta, bytes, ansi(texto, -1, bytes));
    free(bytes);
    return ok;
}

int AcionaGuilhotina(int parcial_full)
{
    char chamada[64];

    if (fPorta[0] == '\0')
        return 0;
    snprintf(chamada, sizeof chamada, "AcionaGuilhotina(%d)", parcial_full);
    registrar(fPorta, chamada);
    return 1;
}
