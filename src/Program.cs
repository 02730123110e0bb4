/*
 * Runs either as a single-instance tray process that polls a work folder for command files, when
 * the argument starts with INICIAR, or as a one-shot run of the command given on the command line.
 * Each command is a semicolon-separated string. ProcessarParametros splits it, sets the DbSql
 * defaults, loads the license, checks the caller's version, picks a Servico by operation name,
 * validates the city and runs the service. Results go through EnviarMensagem, which writes
 * Nota.rsp in tray mode and shows error dialogs otherwise. Static fields such as
 * BASE_PATH_ARQUIVO, IniciadoComoServico, Lic, ehproject and CUPOM are shared state set during
 * startup and parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Security.Principal;
using System.Reflection;
using System.IO;
using Garlavel.Servicos;
using Garlavel.Db;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.Security.Permissions;

namespace Garlavel
{

    /// <summary>
    /// All members are static, so in tray mode state set by one command is still there for the
    /// next; ehproject, for instance, is never set back to false once true.
    /// </summary>
    static class Program
    {

        public const string AppName = "Garlavel NFS-e";
        /// <summary>
        /// The minimum caller version. Dots are removed before the numeric comparison in
        /// ProcessarParametros, and this value is also injected as the caller version for the
        /// SERVICOS.MDB command form.
        /// </summary>
        private const string VersaoMinima = "10.00.00";

        #region MENSAGENS

        /// <summary>
        /// User-facing texts; the ones containing {0} or {1} are string.Format patterns filled in
        /// by their callers.
        /// </summary>
        public const string MSG_Servico_Encerrar = "Encerrar serviço de NFS-e";
        public const string MSG_Servico_Iniciando = "Iniciando serviço...";

        public const string MSG_Processo_Sucesso = "Processo finalizado com sucesso!";

        public const string MSG_Nota_Status = "Verificando status da nota...";
        public const string MSG_Nota_Status_Desconhecido = "Situação da nota não identificada.";
        public const string MSG_Nota_Ja_Autorizada = "Nota já autorizada.";
        public const string MSG_Nota_Nao_Autorizada = "Nota não autorizada.";
        public const string MSG_Nota_Autorizando = "Autorizando nota...";
        public const string MSG_Nota_Gerando = "Gerando xml para autorização...";
        public const string MSG_Nota_Assinando = "Assinando xml para autorização...";
        public const string MSG_Nota_Assinado = "Xml assinado...";
        public const string MSG_Nota_Protocolo = "Protocolo de recepção recebido...";
        public const string MSG_Nota_Autorizada = "Nota autorizada com sucesso...";
        public const string MSG_Nota_Atualizando = "Atualizando dados da nota...";
        public const string MSG_Nota_Informacoes = "Buscando informações da nota...";
        public const string MSG_Nota_Cancelando = "Cancelando nota fiscal de serviço...";
        public const string MSG_Nota_Cancelada = "Nota está cancelada.";

        public const string MSG_EMail_Enviando = "Enviando e-mail...";
        public const string MSG_EMail_Enviado = "E-mail enviado com sucesso!";

        public const string MSG_Lote_Consultando = "Consultando a situação do lote...";
        public const string MSG_Lote_Consultando_Tentativas = "Consultando a situação do lote ({0}/{1})...";

        public const string MSG_SemLicencaNFS = "O módulo (NFS-e) do GARLAVEL não possui licença para ser utilizado neste computador!";

        public const string ERRO_Carregar_Dados = "Não foi possível carregar todos os dados para executar a operação {0}.";
        public const string ERRO_Acessar_Pasta = "Não foi possível acessar a pasta de trabalho ({0}).";
        public const string ERRO_Carrregar_Informacoes = "Não foi possível carregar as informações do arquivo ({0}).";
        public const string ERRO_Renomear_Arquivo = "Não foi possível renomear o arquivo ({0}) para ({1}).";
        public const string ERRO_Substituir_Arquivo = "Já existia um arquivo ({0}) e não foi possível sunstituí-lo.";
        public const string ERRO_Quantidade_Parametros = "Quantidade de parametros inválida!";
        public const string ERRO_Suporte_Operacao = "Não há suporte para a operação {0}.";
        public const string ERRO_DLL_Versao = "A DLL Garlavel NFS-e só funciona com a versão 9.00.000 ou superior do Garlavel.\nVocê pode atualizar a versão do Garlavel através do nosso site: www.lanvodex.com.br";
        public const string ERRO_DLL_Carregada = "A DLL {0}.\nnão pode ser carregada!";
        public const string ERRO_DLL_Encontrada = "O arquivo {0}.\nnão foi encontrado!";
        public const string ERRO_Verificar_Licenca = "Erro ao verificar a licença.\n{0}";
        public const string ERRO_Certificado = "Erro ao selecionar o certificado...";
        public const string ERRO_Cidade_Suporte = "Não há suporte para a cidade [{0}].";
        public const string ERRO_Dados_Licenca = "Os dados da Licença (Cidade e/ou CNPJ) não foram cadastrados";
        public const string ERRO_Arquivo_XSD = "O arquivo obrigatório [{0}] não foi encontrado.";
        public const string ERRO_Lote_Consultando = "Erro ao consultar a situação do lote.";

        public const string ERRO_EMail = "Erro ao enviar e-mail.";
        public const string ERRO_EMail_PDF = "Não foi possível encontrar o PDF da nota de serviço {0}.";
        public const string ERRO_EMail_Xml = "Não foi possível encontrar o XML da nota de serviço {0}.";
        public const string ERRO_EMail_Envio = "Erro ao tentar enviar e-mail direto ({0})";
        #endregion

        /// <summary>
        /// File names inside the work folder. Nota.nfse brings commands, Nota.tmp is the working
        /// copy while they run, Nota.rsp carries the answer, Terminar.nfse stops the tray loop and
        /// Status.nfse is deleted on every loop pass.
        /// </summary>
        private const string ARQUIVO_STATUS = "Status.nfse";
        private const string ARQUIVO_NOTA_CMD = "Nota.nfse";
        private const string ARQUIVO_NOTA_TEMP = "Nota.tmp";
        private const string ARQUIVO_NOTA_RSP = "Nota.rsp";
        private const string ARQUIVO_TERMINAR = "Terminar.nfse";

        /// <summary>
        /// Licenca.
        /// </summary>
        public static Licenca Lic = new Licenca();

        /// <summary>
        /// AMBIENTENACIONAL is set by the SERVICOS.MDB form or by the AN flag for listed license
        /// CNPJs; CUPOM is recomputed from the options field on every command.
        /// </summary>
        public static bool AMBIENTENACIONAL = false;
        public static Int32 Schema_Utilizado_Ambiente_Nacional = 0;
        public static String VersaoLayoutAmbienteNacional = "1.00";
        public static bool CUPOM = false;
        public static bool ehproject = false;
        public static bool GeraXMLDebug = true;
        public static bool MODOTESTES = false;

        /// <summary>
        /// Cache for VersaoAtual, filled on first read.
        /// </summary>
        static string fVersaoAtual = null;

        #region PROCESSAR ARQUIVOS

        /// <summary>
        /// Retorna o caminho da pasta do aplicativo.
        /// </summary>
        public static string BASE_PATH = string.Empty;

        /// <summary>
        /// Retorna o caminho da pasta de trabalho (C:\Temp\NFSe).
        /// </summary>
        public static string BASE_PATH_ARQUIVO = string.Empty;
        /// <summary>
        /// True only when the program was started with INICIAR and no other instance was running;
        /// it decides whether EnviarMensagem writes Nota.rsp or shows dialogs.
        /// </summary>
        public static bool IniciadoComoServico = false;
        public static bool ASSINCRONO = false;
        /// <summary>
        /// Tray icon that lives for the whole tray loop.
        /// </summary>
        static NotifyIcon mainIcon = null;
        #endregion

        #region PROPRIEDADES

        public static string VersaoAtual
        {
            get
            {
                // Computed once. E.g. assembly version 10.0.5 formats as "10.00.05": minor and
                // build are padded to two digits and the revision is ignored.
                if (fVersaoAtual == null)
                {
                    Version v = Assembly.GetExecutingAssembly().GetName().Version;
                    fVersaoAtual = string.Format("{0}.{1:00}.{2:00}", v.Major, v.Minor, v.Build);
                }
                return fVersaoAtual;
            }
        }

        public static bool IsProject
        {
            get
            {
                // Reflects whatever serial the last Lic.Load call set.
                return Lic.NumeroSerie.Contains("LFG-");
            }
        }
        #endregion

        #region EVENTOS

        public static void Mensagem(string texto)
        {
            // Shows an error dialog regardless of IniciadoComoServico, unlike EnviarMensagem.
            MessageBox.Show(texto, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        [STAThread]
        static void Main(string[] args)
        {
            //permite que as DLLs (Project e InteropCOM) sejam carregadas corretamente 
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            NFSeService.UsarParentForm = true;
            

            if (args.Length > 1)
            {
                // Everything after the executable name is rejoined with single spaces into one
                // command, since that command is split on ';' and may hold paths with spaces; e.g.
                // the two arguments "C:\Meus" and "Dados\x.mdb;..." become "C:\Meus
                // Dados\x.mdb;...".
                args = new string[] { string.Join(" ", args) };
            }

            // The status form starts before the empty-argument check, so it starts even when the
            // program then exits for lack of arguments.
            FormStatus.Start();
            if (args == null || args.Length == 0)
            {
                return;
            }

            // Impede que o servico seja iniciado 2x
            if (args.Length == 1 && args[0].Trim().StartsWith("INICIAR"))
            {
                // Single-instance guard: if any other process has the same name, this one kills
                // itself and leaves the running tray instance to handle the work folder.
                Process current = Process.GetCurrentProcess();
                Process p = (from item in Process.GetProcessesByName(current.ProcessName)
                             where !(item.Id == current.Id)
                             select item).FirstOrDefault();

                if (p != null)
                {
                    Process.GetCurrentProcess().Kill();
                    return;
                }
                else
                {
                    IniciadoComoServico = true;
                }
            }

            // Tray mode runs without a try/catch here; a command-line run reports any exception
            // from ProcessarParametros in a dialog.
            if (IniciadoComoServico)
            {
                IniciarServico();
            }
            else
            {
                try
                {
                    ProcessarParametros(args);
                }
                catch (Exception err)
                {
                    Mensagem("Erro: " + err.ToString());
                }
            }
        }

        private static void IniciarServico()
        {
            // The icon borrows the status form's icon. A click opens the context menu, whose only
            // item ends the process at once.
            mainIcon = new NotifyIcon();
            mainIcon.Text = AppName;
            mainIcon.Icon = new FormStatus().Icon;
            mainIcon.Visible = true;
            mainIcon.ContextMenuStrip = new ContextMenuStrip();
            mainIcon.ContextMenuStrip.Items.Add(MSG_Servico_Encerrar);
            mainIcon.Click += new EventHandler(mainIcon_Click);
            mainIcon.ContextMenuStrip.Items[0].Click += new EventHandler(Program_Click);

            //// pastas para estabelecer comunicação entre GarlavelNFS-e.exe e Project.Exe
            BASE_PATH = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            //// a pasta de sistema dá o drive (C:\); sem ela (Mono), vale a raiz da pasta do aplicativo
            string raiz = string.IsNullOrEmpty(Environment.SystemDirectory) ? BASE_PATH : Environment.SystemDirectory;
            // The work folder is Temp\NFSe at the root of the system drive, e.g. C:\Temp\NFSe when
            // the system folder is on C:.
            BASE_PATH_ARQUIVO = Path.Combine(Path.GetPathRoot(raiz), "Temp");
            BASE_PATH_ARQUIVO = Path.Combine(BASE_PATH_ARQUIVO, "NFSe");

            if (!ArquivoUtil.ExisteDiretorio(BASE_PATH_ARQUIVO))
            {
                // Cria a pasta C:\Temp\NFSe da máquina
                ArquivoUtil.CriarDiretorio(BASE_PATH_ARQUIVO);
            }

            // Checked again after the create attempt; if the folder still does not exist, the tray
            // loop never starts.
            if (!ArquivoUtil.ExisteDiretorio(BASE_PATH_ARQUIVO))
            {
                EnviarMensagemERRO(0, string.Format(ERRO_Acessar_Pasta, BASE_PATH_ARQUIVO));
                return;
            }

            // Each pass stops if Terminar.nfse was removed, then deletes Status.nfse and runs any
            // Nota.nfse. It then waits about 500 ms in 10 ms slices with DoEvents, so the tray
            // menu stays responsive.
            while (true)
            {
                if (Processar_ExisteArquivo_Terminar())
                {
                    return;
                }
                // The result is not used; the call only removes the status file on each pass.
                Processar_ExisteArquivo_Status();
                Processar_ExisteArquivo_Nota();

                for (int i = 0; i < 50; i++)
                {
                    System.Threading.Thread.Sleep(10);
                    Application.DoEvents();
                }
            }
        }


        static void Program_Click(object sender, EventArgs e)
        {
            // Kill ends the process immediately, skipping the loop's Terminar.nfse handling.
            Process.GetCurrentProcess().Kill();
        }

        static void mainIcon_Click(object sender, EventArgs e)
        {
            var control = sender as NotifyIcon;

            // The menu opens at the current mouse position.
            control.ContextMenuStrip.Show(Cursor.Position);


        }
        #endregion

        #region ARQUIVOS (RESPOSTAS)

        /// <summary>
        /// Processa o arquivo Nota.nfse e deixa a informações prontas para processar.
        /// </summary>
        static void Processar_ExisteArquivo_Nota()
        {
            // Nota.nfse is moved to Nota.tmp before it is read, so the writer can drop a new
            // Nota.nfse while this batch runs; that new file is picked up on a later loop pass.
            string CAMINHO_NFSE_CMD = Path.Combine(BASE_PATH_ARQUIVO, ARQUIVO_NOTA_CMD);
            string CAMINHO_NFSE_TEMP = Path.Combine(BASE_PATH_ARQUIVO, ARQUIVO_NOTA_TEMP);

            //// existe arquivo principal
            if (File.Exists(CAMINHO_NFSE_CMD)) //// se existe Nota.nfse
            {
                //// se existe Nota.tmp, deleta ele
                ArquivoUtil.Deletar(CAMINHO_NFSE_TEMP);

                // The stale Nota.tmp deleted just above must be gone before the move; if it could
                // not be deleted, Nota.nfse stays in place and an error response is written.
                if (!ArquivoUtil.ExisteArquivo(CAMINHO_NFSE_TEMP)) //// e se não existe Nota.tmp
                {
                    //// move Nota.nfse --> Nota.tmp
                    ArquivoUtil.Mover(CAMINHO_NFSE_CMD, CAMINHO_NFSE_TEMP);

                    //// se existe Nota.tmp
                    if (ArquivoUtil.ExisteArquivo(CAMINHO_NFSE_TEMP))
                    {
                        //// le as linhas do arquivo Nota.tmp
                        string[] l_linhas = ArquivoUtil.ReadAllLines(CAMINHO_NFSE_TEMP);

                        if (l_linhas != null)
                        {
                            // Each line is a full command and the lines run in order. Empty lines
                            // or lines with fewer than 7 fields are skipped without a response;
                            // the 9-field rule for SERVICOS.MDB is applied inside
                            // ProcessarParametros.
                            foreach (string l_l in l_linhas)
                            {
                                //// para cada linha do arquivo, processa como se fosse args[0]
                                if (!string.IsNullOrEmpty(l_l) && l_l.Split(';').Length >= 7)
                                {
                                    ProcessarParametros(new string[] { l_l });
                                }

                                Application.DoEvents();
                            }
                        }
                        else
                        {
                            EnviarMensagemERRO(0, string.Format(ERRO_Carrregar_Informacoes, CAMINHO_NFSE_TEMP));
                        }

                        //// deletar Nota.tmp
                        ArquivoUtil.Deletar(CAMINHO_NFSE_TEMP);
                    }
                    else
                    {
                        EnviarMensagemERRO(0, string.Format(ERRO_Renomear_Arquivo, CAMINHO_NFSE_CMD, CAMINHO_NFSE_TEMP));
                    }
                }
                else
                {
                    EnviarMensagemERRO(0, string.Format(ERRO_Substituir_Arquivo, CAMINHO_NFSE_TEMP));
                }
            }
        }

        /// <summary>
        /// Deleta o arquivo de status para permitir que o serviço feche.
        /// </summary>
        /// <returns>True caso o arquivo tenha sido deletado. False caso contrario.</returns>
        static bool Processar_ExisteArquivo_Status()
        {
            // Returns true whenever the file is absent afterwards, including when it never
            // existed.
            bool Ok = false;
            string statusTmp = Path.Combine(BASE_PATH_ARQUIVO, ARQUIVO_STATUS);
            ArquivoUtil.Deletar(statusTmp);

            if (!ArquivoUtil.ExisteArquivo(statusTmp))
            {
                Ok = true;
            }
            return Ok;
        }

        static bool Processar_ExisteArquivo_Terminar()
        {
            bool Ok = false;
            string CAMINHO_NFSE_TERMINAR = Path.Combine(BASE_PATH_ARQUIVO, ARQUIVO_TERMINAR);

            // True only when the file existed and the delete took effect; a file that cannot be
            // deleted keeps the loop running.
            if (ArquivoUtil.ExisteArquivo(CAMINHO_NFSE_TERMINAR))
            {
                ArquivoUtil.Deletar(CAMINHO_NFSE_TERMINAR);

                if (!ArquivoUtil.ExisteArquivo(CAMINHO_NFSE_TERMINAR))
                {
                    Ok = true;
                }
            }

            return Ok;
        }
        #endregion

        #region REFATORAÇÃO

        static void ProcessarParametros(string[] args)
        {
            //// garante que os parametros necessários, estão preenchidos
            string[] Param0 = args[0].Split(';');
            // The SERVICOS.MDB form needs 9 fields and the normal form 7; the text is looked for
            // anywhere in the command, ignoring case.
            if (Param0.Length < (args[0].ToUpper().Contains("SERVICOS.MDB") ? 9 : 7))
            {
                EnviarMensagemERRO(0, ERRO_Quantidade_Parametros);
                return;
            }

            // Field positions: 0 database file, 1 comma-separated links, 2 caller version, 3
            // employee id, 4 operation, 5 options, 6 license serial, 7 environment flags. The
            // SERVICOS.MDB form carries its operation at 6 and its options at 8.
            int p = 0, p2 = 1, p3 = 2, p4 = 3, p5 = 4, p6 = 5, p7 = 6, p8 = 7, p9 = 8; //// posiçôes do vetor dos parametros
            // An empty field 1 splits into a single empty string, which later becomes link 0;
            // "12,15" gives principal link 12 and secondary link 15.
            string[] Links = Param0[p2].Split(','); //// pode ser vazio!!!

            if (args[0].ToUpper().Contains("SERVICOS.MDB"))
            {
                ehproject = true;
                // Remaps the SERVICOS.MDB form onto the normal layout: operation from field 6,
                // options from field 8, a fixed license string in field 6, and VersaoMinima as the
                // caller version. It also sets the default database password and the national
                // environment.
                const string newParam0 = "1|Empresa Exemplo Ltda|Rua Exemplo, 100|Centro|Cidade Exemplo|00000000|UF|(00) 0000-0000|00000000000000|000/0000000|LICENCA-PLACEHOLDER|01|1|99999|1|0|9|CHAVE-PLACEHOLDER|42575|";
                const string newParam6 = VersaoMinima;
                Param0[p5] = Param0[p7];
                Param0[p7] = newParam0;
                Param0[p3] = newParam6;
                Param0[p6] = Param0[p9];
                DbSql.ArquivoPadrao = Param0[p]; //seta o arquivo padrão para ExecuteDataTable e ExecuteNonQuery
                DbSql.SenhaPadrao = "SENHA_BANCO_PLACEHOLDER";
                AMBIENTENACIONAL = true;
            }
            else
            {
                DbSql.ArquivoPadrao = Param0[p]; //seta o arquivo padrão para ExecuteDataTable e ExecuteNonQuery
            }

            // Only the listed license CNPJs let the AN flag in field 7 switch AMBIENTENACIONAL.
            if (Param0.Length > 7)
            {
                if (!ehproject) //// // garante que nunca vai entrar para true quando for a Project.exe
                {
                    Lic.Load(Param0[p7]); //// serial
                    if (Lic.CNPJ == "10764374000137" || Lic.CNPJ == "93282481000156" || Lic.CNPJ == "06216171000139" || Lic.CNPJ == "87461349000109" || Lic.CNPJ == "11138290000150")
                    {
                        ////@"AN"  Ambiente Nacional
                        AMBIENTENACIONAL = Param0[p8].Contains("AN");
                    }
                }
            }

            // int.Parse throws FormatException when the employee id is not numeric.
            int tema = new DbNFSe().ConsultaTemaFuncionario(int.Parse(Param0[p4]));
            // Theme files are looked up next to the database file set as DbSql.ArquivoPadrao
            // above.
            TemaUtil.BasePath = Path.GetDirectoryName(DbSql.ArquivoPadrao);
            if (!ehproject)
            {
                TemaUtil.SetTema(tema, Repositorio.Current.axCommandBars);
            }

            // Versions are compared as numbers after removing dots. E.g. "10.01.00" gives 100100,
            // which is not below 100000, so it passes; "09.99.99" gives 99999 and stops with a
            // message.
            if (!ehproject && (long.Parse(Param0[p3].Replace(".", "")) < long.Parse(VersaoMinima.Replace(".", ""))))
            {
                MessageBox.Show(ERRO_DLL_Versao, AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }


            // Options containing CUPOM switch DANFE to the coupon service.
            CUPOM = Param0[p6].ToUpper().Contains("CUPOM");

            #region IDENTIFICA COMANDO

            // Operation names are matched exactly and case-sensitively; any other name leaves
            // servico null and gets a FALHA response.
            Servico servico = null;
            if (Param0[p5] == "TRANSMITIR")
            {
                servico = new ServicoAutorizacao();
            }
            else if (Param0[p5] == "CANCELAR")
            {
                servico = new ServicoCancelamento();
            }
            else if (Param0[p5] == "DANFE")
            {
                if (CUPOM == true)
                {
                    servico = new ServicoCUPOM();
                }
                else
                {
                    servico = new ServicoDANFE();
                }
            }
            else if (Param0[p5] == "E-MAIL")
            {
                servico = new ServicoEmail();
            }
            else if (Param0[p5] == "CUPOM")
            {
                servico = new ServicoCUPOM();
            }

            #endregion

            // Loaded again so the SERVICOS.MDB form, which skipped the earlier load, also fills
            // Lic, here from its fixed string.
            Lic.Load(Param0[p7]);
            // int.Parse throws on a non-numeric first link; an empty one answers on link 0.
            int link = string.IsNullOrEmpty(Links[0]) ? 0 : int.Parse(Links[0]); //// link vazio responde com 0

            //## validar se operação está disponível para o sistema
            if (servico == null)
            {
                EnviarMensagemFALHA(link, string.Format(ERRO_Suporte_Operacao, Param0[p5]));
                return;
            }


            //## busca os dados da licença e compara com a cidade informada
            if (!servico.IdentificaCidade(Lic.Cidade))
            {
                //validar se a Licença não possui os dados cadastrados (tag Dados_Licenca)
                if (string.IsNullOrEmpty(Lic.Cidade.Trim()) || Lic.Cidade.Length <= 2)
                {
                    // A city that is blank, or two characters or fewer, is treated as missing
                    // license data.
                    EnviarMensagemFALHA(link, string.Format(ERRO_Dados_Licenca, Lic.Cidade));
                    return;
                }

                // Validar se não foi entrada antes porque não foi possível encontrar a cidade //! garante que não vai executar nenhuma instrução mais abaixo
                if (!File.Exists(servico.GetCaminhoArquivoXSD(false))) //// verifica se o arquivo .xsd da cidade existe
                {
                    // A missing XSD for the city is reported, naming the expected file, before the
                    // generic unsupported-city error.
                    EnviarMensagemERRO(link, string.Format(ERRO_Arquivo_XSD, servico.GetCaminhoArquivoXSD(false)));
                    return;
                }
                else
                {
                    EnviarMensagemERRO(link, string.Format(ERRO_Cidade_Suporte, Lic.Cidade));
                    return;
                }
            }

            if (Links.Length > 0)
            {
                servico.LinkPrincipal = link;
            }

            if (Links.Length > 1)
            {
                // Convert.ToInt32 throws when the second link is not numeric.
                servico.LinkSecundario = System.Convert.ToInt32(Links[1]);
            }

            servico.VersaoGarlavel = Param0[p3];
            servico.Funcionario = Param0[p4];
            servico.Caminho = Path.GetDirectoryName(Param0[p]);
            // The service is configured from the options field before Config.Carregar runs and
            // before its data is loaded.
            servico.Configurar(Param0[p6]);
            Config.Carregar();

            try
            {

                // Loads the note data into the service; false means some data was missing and
                // produces an ERRO naming the operation.
                if (new DbNFSe().CarregaDadosParaServico(servico))
                {
                    FormStatus.ShowMess(MSG_Servico_Iniciando);

                    InfoResult result = servico.Processar();
                    if (result.Sucesso)
                    {
                        EnviarMensagemOK(servico.LinkPrincipal, MSG_Processo_Sucesso);
                    }
                    else
                    {
                        // A failed result without a message sends no response at all.
                        if (result.Mensagem != null)
                        {
                            EnviarMensagemERRO(servico.LinkPrincipal, result.ToString());
                        }
                    }
                }
                else
                {
                    EnviarMensagemERRO(servico.LinkPrincipal, string.Format(ERRO_Carregar_Dados, Param0[p5]));
                }
            }
            catch (Exception err)
            {
                // Exceptions during loading or processing are shown in a dialog even in tray mode,
                // and no response file is written for them.
                Mensagem("Erro na execução do comando: " + Param0[p5] + Environment.NewLine + err.ToString());
            }
        }

        #endregion

        #region MENSAGENS (EXE -> PROJECT.EXE)

        /// <summary>
        /// Não valida IniciadoComoServico.
        /// </summary>
        public static void EnviarMensagemFALHA(int link, string mensagem)
        {
            EnviarMensagem(link, "FALHA", mensagem);
        }

        /// <summary>
        /// Não valida IniciadoComoServico.
        /// </summary>
        public static void EnviarMensagemERRO(int link, string mensagem)
        {
            EnviarMensagem(link, "ERRO", mensagem);
        }

        /// <summary>
        /// Nao ocorre problema avisar mesmo o projeto sendo executado diretamente, NÃO valida IniciadoComoServico.
        /// </summary>
        public static void EnviarMensagemOK(int link, string mensagem)
        {
            EnviarMensagem(link, "OK", mensagem);
        }

        /// <summary>
        /// Escreve mensagem "FALHA", "ERRO", "OK" (ver EnviarMensagemFALHA, EnviarMensagemERRO, EnviarMensagemOK).
        /// </summary>
        private static void EnviarMensagem(int link, string resultado, string mensagem)
        {
            // Tray mode answers through Nota.rsp, a header plus one data line such as
            // "12;ERRO;Quantidade de parametros inválida!". The file is overwritten each time, so
            // in a multi-line batch only the latest response survives.
            if (IniciadoComoServico)
            {
                List<string> mensagemRetorno = new List<string>();
                mensagemRetorno.Add("LINK;RESULTADO;MENSAGEM");
                mensagemRetorno.Add(string.Format("{0};{1};{2}", link, resultado, mensagem));

                string CAMINHO_NFSE_RSP = Path.Combine(BASE_PATH_ARQUIVO, ARQUIVO_NOTA_RSP);
                try
                {
                    // Write failures are swallowed, so a missing folder or a locked file loses the
                    // response silently.
                    File.WriteAllLines(CAMINHO_NFSE_RSP, mensagemRetorno.ToArray(), Encoding.Default);
                }
                catch
                {
                }
            }
            else
            {
                // Outside tray mode, OK results are silent; only ERRO and FALHA show a dialog.
                if (resultado == "ERRO" || resultado == "FALHA")
                {
                    MessageBox.Show(mensagem, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        #endregion

        #region MÉTODOS PRIVADOS

        /// <summary>
        /// Método carrega dll Project, InteropCOM quando necessário, CurrentDomain_AssemblyResolve
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The full display name is reduced to its simple name; e.g. a request for Foo ends up
            // as Foo.dll.
            var name = new AssemblyName(args.Name).Name;
            // The "dao" assembly is looked up under the file name Interop.dao.dll.
            if (name == "dao")
            {
                name = "Interop." + name;
            }
            //// assemblies opcionais que o runtime procura (XmlSerializer, acessibilidade do WinForms do Mono)
            if (name.EndsWith("resources") || name.EndsWith("XmlSerializers") || name == "UIAutomationWinforms")
                return null;

            name = name + ".dll";
            Assembly myAssembly = null;
            // AssemblyZip is tried first; a null result falls back to the Dlls folder under the
            // application base directory.
            myAssembly = AssemblyZip.Load(name);            

            if (myAssembly == null)
            {
                const string caminho = "Dlls";
                string arquivo = Path.Combine(caminho, name);
                arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo);
                if (File.Exists(arquivo))
                {
                    try
                    {
                        myAssembly = Assembly.LoadFrom(arquivo);
                    }
                    catch (Exception)
                    {
                        arquivo = new FileInfo(arquivo).FullName;
                        MessageBox.Show(string.Format("A DLL {0}.\nNão pode ser carregada!", arquivo), "Garlavel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // On a load error or a missing file, a dialog is shown and ExitThread is
                        // requested, but null is still returned to the runtime.
                        Application.ExitThread();
                    }
                }
                else
                {
                    arquivo = new FileInfo(arquivo).FullName;
                    MessageBox.Show(string.Format("O arquivo {0}.\nNão foi encontrado!", arquivo), "Garlavel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.ExitThread();
                }
            }

            return myAssembly;
        }

        #endregion
    }
}
