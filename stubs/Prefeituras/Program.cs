// Stand-in: os servidores de NFS-e que esta máquina não alcança (web services das prefeituras de
// Porto Alegre, Nova Petrópolis, Esteio e Montenegro, o upload do IPM Fiscal de Osório, Bento
// Gonçalves e Rolante e a API do ambiente nacional). Um só programa, HttpListener em 127.0.0.1,
// que faz o trabalho de cada serviço: confere o pedido e a assinatura, numera a NFS-e, guarda o
// que emitiu (pasta de dados) e responde consultas e cancelamentos. Cada serviço é uma classe
// que implementa IServico e atende os caminhos que começam por um dos seus prefixos.
// Uso: Prefeituras.exe [url, padrão http://127.0.0.1:8090/] [pasta de dados, padrão ./dados]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Prefeituras
{
    /// <summary>
    /// Um serviço simulado: atende os pedidos cujo caminho começa por "/" + um dos prefixos.
    /// </summary>
    public interface IServico
    {
        string[] Prefixos { get; }
        void Atender(HttpListenerContext contexto, string prefixo);
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            Armazem.Pasta = Path.GetFullPath(args.Length > 1 ? args[1] : "dados");
            Directory.CreateDirectory(Armazem.Pasta);

            List<IServico> servicos = typeof(Program).Assembly.GetTypes()
                .Where(t => typeof(IServico).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .Select(t => (IServico)Activator.CreateInstance(t)).ToList();

            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(url);
            ouvinte.Start();
            Console.WriteLine("Prefeituras em {0} (dados em {1})", url, Armazem.Pasta);

            while (true)
            {
                HttpListenerContext contexto = ouvinte.GetContext();
                string caminho = contexto.Request.Url.AbsolutePath.TrimStart('/');
                string primeiro = caminho.Split('/')[0];
                IServico servico = servicos.FirstOrDefault(s => s.Prefixos.Any(p => string.Equals(p, primeiro, StringComparison.OrdinalIgnoreCase)));
                try
                {
                    Console.WriteLine("{0} {1}", contexto.Request.HttpMethod, contexto.Request.Url.PathAndQuery);
                    if (servico == null)
                    {
                        Http.Responder(contexto, 404, "text/plain", "Serviço não encontrado: " + caminho);
                    }
                    else
                    {
                        lock (servicos)
                        {
                            servico.Atender(contexto, primeiro.ToLowerInvariant());
                        }
                    }
                }
                catch (Exception erro)
                {
                    Console.WriteLine(erro);
                    try
                    {
                        Http.Responder(contexto, 500, "text/plain", erro.Message);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
