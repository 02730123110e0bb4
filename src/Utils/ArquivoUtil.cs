/*
 * Wraps System.IO file and folder calls so that IOException and UnauthorizedAccessException never
 * reach the caller: the create, delete and move helpers swallow them, and ReadAllLines returns
 * null instead. Callers confirm the outcome themselves, for example with ExisteArquivo after
 * Mover. Other exceptions, such as those for null or malformed paths, are not caught.
 */
using System.IO;
using System.Text;

namespace Garlavel
{
    /// <summary>
    /// Operações de arquivo que não lançam exceção: o resultado é conferido por quem chama.
    /// </summary>
    public static class ArquivoUtil
    {
        public static bool ExisteArquivo(string arquivo)
        {
            return File.Exists(arquivo);
        }

        public static bool ExisteDiretorio(string pasta)
        {
            return Directory.Exists(pasta);
        }

        public static void CriarDiretorio(string pasta)
        {
            try
            {
                // An existing folder is not an error here, and any missing parent folders are
                // created too.
                Directory.CreateDirectory(pasta);
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
        }

        public static void Deletar(string arquivo)
        {
            try
            {
                // A missing file is a quiet no-op.
                if (File.Exists(arquivo))
                {
                    File.Delete(arquivo);
                }
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
        }

        public static void Mover(string origem, string destino)
        {
            try
            {
                // If destino already exists, Move raises IOException, which is swallowed here, so
                // origem stays where it was.
                File.Move(origem, destino);
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Lê as linhas do arquivo; null quando não foi possível ler.
        /// </summary>
        public static string[] ReadAllLines(string arquivo)
        {
            try
            {
                return File.ReadAllLines(arquivo, Encoding.Default);
            }
            catch (IOException)
            {
                // Null marks a failed read, while an empty file gives an empty array.
                return null;
            }
            catch (System.UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
