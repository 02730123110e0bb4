using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garlavel.Tests
{
    /// <summary>
    /// Roda o GarlavelNFS-e.exe como o ERP o roda nesta máquina: modo serviço (INICIAR), uma linha
    /// em Nota.nfse, a resposta em Nota.rsp. Os bancos de demonstração vêm de stubs/banco, e a
    /// janela de observações, que toda transmissão abre, é confirmada com Enter pelo xdotool.
    /// </summary>
    public static class Ambiente
    {
        public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        public static readonly string PastaExe = Path.Combine(Raiz, "src", "bin", "Release", "net48");
        public static readonly string PastaNFSe = Path.Combine(Path.GetPathRoot(PastaExe), "Temp", "NFSe");

        /// <summary>
        /// Unidades de stubs/banco/banco.sql: cidade e CNPJ da licença.
        /// </summary>
        public static readonly string[,] Unidades =
        {
            { "Porto Alegre", "11222333000181" },
            { "Nova Petrópolis", "44555666000181" },
            { "Esteio", "77888999000181" },
            { "Montenegro", "12131415000183" },
            { "Osório", "11111111000111" },
            { "Bento Gonçalves", "22222222000122" },
            { "Rolante", "33333333000133" },
            { "Porto Alegre", "10764374000137" },
        };

        /// <summary>
        /// Cria um banco de demonstração novo com a unidade de negócio informada; retorna o .MDB.
        /// </summary>
        public static string CriarBanco(int unidade)
        {
            string pasta = Path.Combine(Path.GetTempPath(), "garlavel-testes", Guid.NewGuid().ToString("N"));
            Rodar("bash", string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(Raiz, "stubs", "banco", "criar.sh"), pasta, unidade));
            return Path.Combine(pasta, "GARLAVEL.MDB");
        }

        /// <summary>
        /// Texto da licença como o ERP o passa (1|Nome|Endereço|Bairro|Cidade|CEP|UF|Telefone|CNPJ|IE|Série|...).
        /// </summary>
        public static string Licenca(int unidade, string serie = "NS-0001")
        {
            return Licenca(Unidades[unidade - 1, 0], Unidades[unidade - 1, 1], serie);
        }

        public static string Licenca(string cidade, string cnpj, string serie = "NS-0001")
        {
            return string.Format("1|Empresa Demonstração Ltda|Rua dos Andradas, 1000|Centro|{0}|90020000|RS|(51) 3333-4444|{1}|1234567|{2}|01|1|99999|1|0|9|CHAVE|42575|", cidade, cnpj, serie);
        }

        /// <summary>
        /// Linha de comando do ERP: banco;link;versão;funcionário;comando;opções;licença[;extra].
        /// </summary>
        public static string Linha(string banco, int link, string comando, int unidade, string opcoes = "SILENCIOSO=SIM", string extra = null)
        {
            string linha = string.Join(";", banco, link, "10.00.00", "1", comando, opcoes, Licenca(unidade));
            return extra == null ? linha : linha + ";" + extra;
        }

        /// <summary>
        /// Inicia o programa em modo serviço, entrega a linha em Nota.nfse e devolve a resposta
        /// (LINK;RESULTADO;MENSAGEM) que ele grava em Nota.rsp; termina o serviço com Terminar.nfse.
        /// Com semCertificado, o programa roda sem o repositório de certificados do usuário.
        /// </summary>
        public static string Executar(string linha, int segundos = 120, bool semCertificado = false)
        {
            if (Directory.Exists(PastaNFSe))
            {
                Directory.Delete(PastaNFSe, true);
            }
            using (Process programa = Iniciar("INICIAR", semCertificado))
            {
                try
                {
                    Aguardar(() => Directory.Exists(PastaNFSe), 60);
                    string rsp = Path.Combine(PastaNFSe, "Nota.rsp");
                    File.WriteAllText(Path.Combine(PastaNFSe, "Nota.nfse"), linha + Environment.NewLine, Encoding.UTF8);
                    Aguardar(() =>
                    {
                        ConfirmarObservacoes();
                        return File.Exists(rsp) && !File.Exists(Path.Combine(PastaNFSe, "Nota.tmp"));
                    }, segundos);
                    Thread.Sleep(300);
                    File.WriteAllText(Path.Combine(PastaNFSe, "Terminar.nfse"), "");
                    programa.WaitForExit(15000);
                    return File.ReadAllLines(rsp).Last().Trim('\uFEFF');
                }
                finally
                {
                    if (!programa.HasExited)
                    {
                        programa.Kill();
                    }
                }
            }
        }

        static Process fPrefeituras;

        /// <summary>
        /// Inicia (uma vez por execução dos testes) o stand-in stubs/Prefeituras em 127.0.0.1:8090,
        /// o endereço da configuração desta máquina, com uma pasta de dados nova.
        /// </summary>
        public static void IniciarPrefeituras()
        {
            if (fPrefeituras != null && !fPrefeituras.HasExited)
            {
                return;
            }
            string dados = Path.Combine(Path.GetTempPath(), "garlavel-testes", "prefeituras-" + Guid.NewGuid().ToString("N"));
            string exe = Path.Combine(Raiz, "stubs", "Prefeituras", "bin", "Release", "net48", "Prefeituras.exe");
            Directory.CreateDirectory(dados);
            fPrefeituras = Process.Start(new ProcessStartInfo("bash", string.Format("-c \"exec mono '{0}' http://127.0.0.1:8090/ '{1}' > '{1}/servidor.log' 2>&1\"", exe, dados)) { UseShellExecute = false });
            EventHandler encerrar = (s, e) =>
            {
                if (!fPrefeituras.HasExited)
                {
                    fPrefeituras.Kill();
                }
            };
            AppDomain.CurrentDomain.DomainUnload += encerrar;
            AppDomain.CurrentDomain.ProcessExit += encerrar;
            Aguardar(() =>
            {
                try
                {
                    using (new System.Net.Sockets.TcpClient("127.0.0.1", 8090))
                    {
                        return true;
                    }
                }
                catch (System.Net.Sockets.SocketException)
                {
                    return false;
                }
            }, 30);
        }

        public static Process Iniciar(string argumento, bool semCertificado = false)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", Path.Combine(PastaExe, "GarlavelNFS-e.exe"), argumento))
            {
                UseShellExecute = false,
                WorkingDirectory = PastaExe,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (semCertificado)
            {
                // O Mono guarda os certificados do usuário em $XDG_CONFIG_HOME/.mono/certs.
                info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Path.GetTempPath(), "garlavel-testes", Guid.NewGuid().ToString("N"));
            }
            return Process.Start(info);
        }

        /// <summary>
        /// Confirma (Enter) a janela de observações da NFS-e, se estiver aberta.
        /// </summary>
        public static void ConfirmarObservacoes()
        {
            string janela = Rodar("xdotool", "search --name \"Observa.*es da NFS-e\"", false).Split('\n').FirstOrDefault(l => l.Trim().Length > 0);
            if (janela != null)
            {
                Rodar("xdotool", string.Format("windowfocus --sync {0} key Return", janela.Trim()), false);
            }
        }

        public static void Aguardar(Func<bool> condicao, int segundos)
        {
            DateTime limite = DateTime.Now.AddSeconds(segundos);
            while (!condicao())
            {
                if (DateTime.Now > limite)
                {
                    throw new TimeoutException("O programa não respondeu em " + segundos + " segundos.");
                }
                Thread.Sleep(250);
            }
        }

        public static string Rodar(string comando, string argumentos, bool exigirSucesso = true)
        {
            ProcessStartInfo info = new ProcessStartInfo(comando, argumentos)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process processo = Process.Start(info))
            {
                string saida = processo.StandardOutput.ReadToEnd();
                string erro = processo.StandardError.ReadToEnd();
                processo.WaitForExit();
                if (exigirSucesso && processo.ExitCode != 0)
                {
                    throw new InvalidOperationException(comando + " " + argumentos + ": " + erro);
                }
                return saida;
            }
        }

        /// <summary>
        /// Valor de uma consulta ao banco de demonstração (sqlite3).
        /// </summary>
        public static string Consultar(string banco, string sql)
        {
            return Rodar("sqlite3", string.Format("\"{0}\" \"{1}\"", banco, sql)).Trim();
        }
    }
}
