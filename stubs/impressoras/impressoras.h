/* Stand-in das impressoras de cupom (parte comum de winspool.c, MP2032.c e DarumaFrameWork.c):
 * em vez da impressora, o que ela receberia é acrescentado a um arquivo com o nome da impressora
 * (spooler) ou da porta (DLLs dos fabricantes), na pasta $GARLAVEL_IMPRESSORAS
 * (padrão /tmp/garlavel-impressoras), criada quando falta. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

/* Acrescenta n bytes ao arquivo da impressora ou porta "nome" ('/' e '\' viram '_'). */
static int __attribute__((unused)) gravar(const char *nome, const void *dados, size_t n)
{
    const char *pasta = getenv("GARLAVEL_IMPRESSORAS");
    char caminho[4096], arquivo[256];
    size_t i;
    FILE *f;

    if (pasta == NULL || *pasta == '\0')
        pasta = "/tmp/garlavel-impressoras";
    snprintf(caminho, sizeof caminho, "%s", pasta);
    for (i = 1; caminho[i] != '\0'; i++) {
        if (caminho[i] == '/') {
            caminho[i] = '\0';
            mkdir(caminho, 0777);
            caminho[i] = '/';
        }
    }
    if (mkdir(caminho, 0777) != 0 && errno != EEXIST)
        return 0;
    snprintf(arquivo, sizeof arquivo, "%s", nome);
    for (i = 0; arquivo[i] != '\0'; i++)
        if (arquivo[i] == '/' || arquivo[i] == '\\')
            arquivo[i] = '_';
    snprintf(caminho + strlen(caminho), sizeof caminho - strlen(caminho), "/%s", arquivo);
    f = fopen(caminho, "ab");
    if (f == NULL)
        return 0;
    i = fwrite(dados, 1, n, f);
    fclose(f);
    return i == n;
}

/* As DLLs recebem texto na página de código ANSI do Windows; o Mono marshala "string" como UTF-8.
 * Converte de volta até max caracteres (max < 0: até o NUL): U+0000..U+00FF viram um byte, o
 * resto '?'. Devolve a quantidade de bytes em saida (com espaço para strlen(texto) + 1). */
static size_t __attribute__((unused)) ansi(const char *texto, long max, char *saida)
{
    const unsigned char *s = (const unsigned char *)texto;
    size_t n = 0;
    long c;

    while (max < 0 ? *s != '\0' : (long)n < max) {
        if (*s < 0x80) {
            c = *s++;
        } else if ((*s & 0xE0) == 0xC0 && s[1] != '\0') {
            c = ((s[0] & 0x1F) << 6) | (s[1] & 0x3F);
            s += 2;
        } else {
            c = '?';
            for (s++; (*s & 0xC0) == 0x80; s++)
                ;
        }
        saida[n++] = (char)(c <= 0xFF ? c : '?');
    }
    saida[n] = '\0';
    return n;
}

/* Registra uma chamada que não leva bytes à impressora, como "[Nome(argumentos)]". */
static void __attribute__((unused)) registrar(const char *nome, const char *chamada)
{
    char texto[512];
    snprintf(texto, sizeof texto, "[%s]", chamada);
    gravar(nome, texto, strlen(texto));
}
