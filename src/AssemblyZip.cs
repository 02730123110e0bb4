using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Resources;

namespace Garlavel
{
    /// <summary>
    /// Carrega as DLLs que vão embutidas nos recursos do programa (Properties.Resources:
    /// Interop_DAO_dll, GarlavelBarcode_dll, GalriTix_XmlSerializers_dll, GarlavelPdf_dll).
    /// Usado por Program.CurrentDomain_AssemblyResolve; quando não há o recurso, devolve null e o
    /// programa procura a DLL na pasta Dlls.
    /// </summary>
    public static class AssemblyZip
    {
        private static readonly Dictionary<string, Assembly> fCarregadas = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        [ThreadStatic]
        private static bool fCarregando;

        /// <summary>
        /// Carrega a DLL "Nome.dll" do recurso "Nome_dll" (sem diferenciar maiúsculas, pois o
        /// AssemblyResolve pede "Interop.dao.dll" e o recurso é Interop_DAO_dll). O conteúdo pode
        /// estar comprimido com gzip ou não. Devolve null quando o recurso não existe, está
        /// vazio ou não é uma DLL .NET.
        /// </summary>
        public static Assembly Load(string dllName)
        {
            if (string.IsNullOrEmpty(dllName) || fCarregando)
            {
                // Ler os recursos pode disparar outro AssemblyResolve; ele não volta a ler aqui.
                return null;
            }

            Assembly assembly;
            if (fCarregadas.TryGetValue(dllName, out assembly))
            {
                return assembly;
            }

            fCarregando = true;
            try
            {
                ResourceManager recursos = Properties.Resources.ResourceManager;
                recursos.IgnoreCase = true;

                byte[] dados = recursos.GetObject(dllName.Replace('.', '_'), Properties.Resources.Culture) as byte[];
                dados = Descomprimir(dados);
                if (dados == null || dados.Length == 0)
                {
                    return null;
                }

                assembly = Assembly.Load(dados);
                fCarregadas[dllName] = assembly;
                return assembly;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                fCarregando = false;
            }
        }

        private static byte[] Descomprimir(byte[] dados)
        {
            if (dados == null || dados.Length < 4)
            {
                return null;
            }

            // gzip (1F 8B)
            if (dados[0] == 0x1F && dados[1] == 0x8B)
            {
                using (GZipStream gzip = new GZipStream(new MemoryStream(dados), CompressionMode.Decompress))
                using (MemoryStream saida = new MemoryStream())
                {
                    gzip.CopyTo(saida);
                    return saida.ToArray();
                }
            }

            return dados;
        }
    }
}
