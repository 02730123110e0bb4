/*
 * Wraps the municipal NFS-e SOAP services in typed calls, and adds XML signing, locally built test
 * replies and certificate lookup. The constructor resolves a query proxy and a generation proxy
 * from the municipality code and mode. Most ExecutaServico overloads serialize with GetXML, send
 * through RemoteInvokeConsulta or RemoteInvokeGeracao (up to five attempts, per-code namespace
 * rewriting), parse the reply with GetObject and map its message lists into an ItemResult. Signing
 * comes first: the Assinar overloads sign serialized XML and copy the Signature back into the
 * request object. The certificate is a static cache shared by all instances, and
 * ExecutaServicoTestes overloads make no network call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Services.Description;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Security.Cryptography.X509Certificates;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Security.Cryptography.Xml;
using System.Runtime.InteropServices;
using System.Net.Security;
using Garlavel.XMLThema;

namespace Garlavel.Servicos
{
	/// <summary>
	/// Holds one municipality code and mode, the two SOAP proxies built for them, and the disposal
	/// of those proxies; the certificate and its subject name are static and outlive any instance.
	/// </summary>
	public class NFSeService : IDisposable
	{
		/// <summary>
		/// When true and FormStatus reports a visible window handle above zero, BuscaNome opens the
		/// certificate picker owned by that window; otherwise the picker opens without an owner.
		/// </summary>
		public static bool UsarParentForm = true;

		/// <summary>
		/// Subject distinguished name of the certificate to load, from the appSetting Certificado.
		/// When it is empty, BuscaNome opens a picker and stores the chosen subject here.
		/// </summary>
		public static string fCertificado = System.Configuration.ConfigurationManager.AppSettings["Certificado"];
		/// <summary>
		/// Certificate cache filled by the CurrentCertificado getter; it is static, so every
		/// instance signs and authenticates with the same certificate once it is loaded.
		/// </summary>
		private static X509Certificate2 fCurrentCertificado = null;

		/// <summary>
		/// Municipality code that picks the proxy classes, the namespace rewrites in the remote
		/// calls and the header version in GetNfseCabecMsg. The constructor sets it before
		/// resolving class names, because those names are formatted with CodigoIBGE rather than
		/// with their codigo parameter.
		/// </summary>
		public Int32 CodigoIBGE { get; set; }

		/// <summary>
		/// Set only by the constructor; Modos.Homologacao selects the H-prefixed proxy classes and
		/// any other mode the P-prefixed ones, except where a code has a single class for both.
		/// </summary>
		private Modos fModo;
		public Modos Modo { get { return fModo; } }

		/// <summary>
		/// Query and generation proxies created by reflection in the constructor; both stay null
		/// when Program.AMBIENTENACIONAL is set, and the remote-call helpers then report ERRO-WS
		/// with "Serviço não identificado!".
		/// </summary>
		private SoapHttpClientProtocol ServiceObjectConsulta = null;
		private SoapHttpClientProtocol ServiceObjectGeracao = null;

		/// <summary>
		/// Builds a fresh cancellation proxy for codes 4307708 and 4312401: the P-prefixed class in
		/// Producao and the H-prefixed one in any other mode. Every other code yields null, so the
		/// caller's first use of the result throws and ends in its ERRO-WS catch.
		/// </summary>
		private SoapHttpClientProtocol CriarObjetoWebServicePrefeitura()
		{
			SoapHttpClientProtocol ServiceObjectPrefeitura = null;
			if (CodigoIBGE == 4307708)
			{
				if (Modo == Modos.Producao)
					ServiceObjectPrefeitura = new Garlavel.PNFSe_4307708_Cancelamento.NFSEcancelamento();
				else
					ServiceObjectPrefeitura = new Garlavel.HNFSe_4307708_Cancelamento.NFSEcancelamento();
			}
			else if (CodigoIBGE == 4312401)
			{
				if (Modo == Modos.Producao)
					ServiceObjectPrefeitura = new Garlavel.PNFSe_4312401_Cancelamento.NFSEcancelamento();
				else
					ServiceObjectPrefeitura = new Garlavel.HNFSe_4312401_Cancelamento.NFSEcancelamento();
			}
			return ServiceObjectPrefeitura;
		}


		#region Thema

		#region ConsultarLoteRpsEnvio

		/// <summary>
		/// Sends a lot query and parses the reply. The out xml starts as the request text, becomes
		/// the raw reply when the call succeeds, and is null when it fails; the other overloads
		/// keep the same pattern. A reply that GetObject cannot parse gives ERRO-WS with a generic
		/// message.
		/// </summary>
		public ItemResult<ConsultarLoteRpsResposta> ExecutaServico(ConsultarLoteRpsEnvio DADOS, out string xml)
		{
			var result = new ItemResult<ConsultarLoteRpsResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);
			// The default namespace is swapped from the plain nfse.xsd one to the ABRASF/arquivos
			// one for every code; RemoteInvokeConsulta makes this swap only for some codes.
			xml = xml.Replace("xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"");

			var consulta = new ItemResult<string>();
			try
			{
				// Looks up the operation named consultarLoteRps, which GetMethod keeps apart from
				// ConsultarLoteRps because its name match is case-sensitive.
				consulta = consultarLoteRps(xml);
			}
			catch (Exception e)
			{
				consulta.Codigo = "ERRO-WS";
				consulta.Mensagem = e.Message;
			}
			// A call that throws leaves its code and message in consulta, and result.From(consulta)
			// copies them.
			if (consulta.Sucesso)
			{
				xml = consulta.Dados;
				result.Dados = NFSeService.GetObject<ConsultarLoteRpsResposta>(consulta.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else
				{
					result.Sucesso = true;
				}
			}
			else
			{
				xml = null;
				result.From(consulta);
			}
			return result;
		}

		#endregion


		#region ConsultarSituacaoLoteRpsEnvio

		/// <summary>
		/// Same flow as the lot query but without a swap of its own; any namespace rewrite comes
		/// from the per-code rules in RemoteInvokeConsulta.
		/// </summary>
		public ItemResult<ConsultarSituacaoLoteRpsResposta> ExecutaServico(ConsultarSituacaoLoteRpsEnvio DADOS, out string xml)
		{
			var result = new ItemResult<ConsultarSituacaoLoteRpsResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);

			var consulta = new ItemResult<string>();
			try
			{
				consulta = ConsultarSituacaoLoteRps(xml);
			}
			catch (Exception e)
			{
				consulta.Codigo = "ERRO-WS";
				consulta.Mensagem = e.Message;
			}
			if (consulta.Sucesso)
			{
				xml = consulta.Dados;
				result.Dados = NFSeService.GetObject<ConsultarSituacaoLoteRpsResposta>(consulta.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else
				{
					result.Sucesso = true;
				}
			}
			else
			{
				xml = null;
				result.From(consulta);
			}
			return result;
		}

		#endregion


		#region ConsultarNfseRpsEnvio

		/// <summary>
		/// Looks up an NFS-e by its RPS through the consultarNfsePorRps operation. Success depends
		/// on the type of Item in the reply, and any failure writes the request, plus the reply
		/// when one arrived, to the LOGs folder.
		/// </summary>
		public ItemResult<ConsultarNfseRpsResposta> ExecutaServico(ConsultarNfseRpsEnvio DADOS, out string xml)
		{
			var result = new ItemResult<ConsultarNfseRpsResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);

			// fXML keeps the request text because xml is overwritten by the reply; fXMLEnvio
			// receives the reply text and stays null when no reply arrived.
			var fXML = xml;

			var fXMLEnvio = (string)null;

			var consulta = new ItemResult<string>();
			try
			{
				consulta = RemoteInvokeConsulta(xml, "consultarNfsePorRps");
			}
			catch (Exception e)
			{
				consulta.Codigo = "ERRO-WS";
				consulta.Mensagem = e.Message;
			}
			if (consulta.Sucesso)
			{
				fXMLEnvio = xml = consulta.Dados;
				result.Dados = NFSeService.GetObject<ConsultarNfseRpsResposta>(consulta.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else if (result.Dados.Item is ListaMensagemRetorno)
				{
					// An error list ends the call as a failure; only the first message's code and
					// text are reported.
					var listaMensagemRetorno = result.Dados.Item as Garlavel.XMLThema.ListaMensagemRetorno;

					var mensagemRetorno = listaMensagemRetorno.MensagemRetorno[0];

					result.Codigo = mensagemRetorno.Codigo;
					result.Mensagem = mensagemRetorno.Mensagem;
					result.Sucesso = false;
				}
				else if (result.Dados.Item is ListaMensagemRetornoLote)
				{
					// A lot-level message list counts as success, yet still copies the first
					// message's code and text into the result.
					var listaMensagemRetorno = result.Dados.Item as Garlavel.XMLThema.ListaMensagemRetornoLote;

					var mensagemRetorno = listaMensagemRetorno.MensagemRetorno[0];

					result.Codigo = mensagemRetorno.Codigo;
					result.Mensagem = mensagemRetorno.Mensagem;
					result.Sucesso = true;
				}
				else if (result.Dados.Item is tcCompNfse)
				{
					// A composed NFS-e is plain success. An Item of any other type leaves Sucesso
					// false, which triggers the logging below.
					result.Sucesso = true;
				}
			}
			else
			{
				xml = null;
				result.From(consulta);
			}

			if (!result.Sucesso)
			{
				try
				{
					if (fXML != null)
					{
						// Files go to a LOGs folder beside DbSql.ArquivoPadrao and are named after
						// the RPS number, e.g. ConsultarNfseEnvio_15.xml for RPS 15.
						// File.WriteAllText does not create folders, so a missing LOGs folder
						// makes it throw, and the empty catch drops that and any other write
						// error.
						var _xmlPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(DbSql.ArquivoPadrao), "LOGs");

						_xmlPath = System.IO.Path.Combine(_xmlPath, "ConsultarNfseEnvio_" + DADOS.IdentificacaoRps.Numero + ".xml");

						System.IO.File.WriteAllText(_xmlPath, fXML);

						if (!string.IsNullOrEmpty(fXMLEnvio))
						{
							_xmlPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(DbSql.ArquivoPadrao), "LOGs");

							_xmlPath = System.IO.Path.Combine(_xmlPath, "ConsultarNfseResposta_" + DADOS.IdentificacaoRps.Numero + ".xml");

							System.IO.File.WriteAllText(_xmlPath, fXMLEnvio);
						}
					}
				}
				catch (Exception)
				{
				}
			}

			return result;
		}

		#endregion


		#region EnviarLoteRpsEnvio

		/// <summary>
		/// Sends XML already signed by AssinarThema to the recepcionarLoteRpsLimitado operation;
		/// nothing is serialized here. The reply fails only when it holds a ListaMensagemRetorno
		/// with a message array, and every other parsed reply counts as success.
		/// </summary>
		public ItemResult<EnviarLoteRpsResposta> AutorizarThema(string xmlAssinado, out string xml)
		{
			xml = null;

			var result = new ItemResult<EnviarLoteRpsResposta>();
			result.Sucesso = false;

			var envio = new ItemResult<string>();
			try
			{
				// Both proxies are disposed before the call; RemoteInvokeGeracao disposes its
				// proxy again at the start of each attempt.
				if (ServiceObjectConsulta != null) ServiceObjectConsulta.Dispose();
				if (ServiceObjectGeracao != null) ServiceObjectGeracao.Dispose();

				envio = RemoteInvokeGeracao(xmlAssinado, "recepcionarLoteRpsLimitado");
			}
			catch (Exception e)
			{
				envio.Codigo = "ERRO-WS";
				envio.Mensagem = e.Message;
			}
			if (envio.Sucesso)
			{
				xml = envio.Dados;
				result.Dados = NFSeService.GetObject<EnviarLoteRpsResposta>(envio.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else if (result.Dados.ItemsElementName.Contains(ItemsChoiceType3.ListaMensagemRetorno))
				{
					// Items and ItemsElementName are parallel arrays, so the list object is
					// located by its type among Items rather than by its position in the choice
					// array.
					var listaMensagemRetorno = result.Dados.Items.Where(item => item is ListaMensagemRetorno).Select(item => item as ListaMensagemRetorno).FirstOrDefault();

					if (listaMensagemRetorno.MensagemRetorno != null)
					{
						var mensagemRetorno = listaMensagemRetorno.MensagemRetorno[0];

						result.Codigo = mensagemRetorno.Codigo;
						result.Mensagem = mensagemRetorno.Mensagem;
						result.Sucesso = false;
					}
					else
					{
						// A ListaMensagemRetorno without messages is treated as success.
						result.Sucesso = true;
					}
				}
				else
				{
					result.Sucesso = true;
				}
			}
			else
			{
				xml = null;
				result.From(envio);
			}
			return result;
		}


		/// <summary>
		/// Same reply handling as AutorizarThema, but it serializes DADOS itself, so any signature
		/// must already be in the object, and it relies on RemoteInvokeGeracao for namespace
		/// rewriting.
		/// </summary>
		public ItemResult<EnviarLoteRpsResposta> ExecutaServico(EnviarLoteRpsEnvio DADOS, out string xml)
		{
			var result = new ItemResult<EnviarLoteRpsResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);

			var envio = new ItemResult<string>();
			try
			{
				if (ServiceObjectConsulta != null) ServiceObjectConsulta.Dispose();
				if (ServiceObjectGeracao != null) ServiceObjectGeracao.Dispose();

				envio = RemoteInvokeGeracao(xml, "recepcionarLoteRpsLimitado");
			}
			catch (Exception e)
			{
				envio.Codigo = "ERRO-WS";
				envio.Mensagem = e.Message;
			}
			if (envio.Sucesso)
			{
				xml = envio.Dados;
				result.Dados = NFSeService.GetObject<EnviarLoteRpsResposta>(envio.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else if (result.Dados.ItemsElementName.Contains(ItemsChoiceType3.ListaMensagemRetorno))
				{
					var listaMensagemRetorno = result.Dados.Items.Where(item => item is ListaMensagemRetorno).Select(item => item as ListaMensagemRetorno).FirstOrDefault();

					if (listaMensagemRetorno.MensagemRetorno != null)
					{
						var mensagemRetorno = listaMensagemRetorno.MensagemRetorno[0];

						result.Codigo = mensagemRetorno.Codigo;
						result.Mensagem = mensagemRetorno.Mensagem;
						result.Sucesso = false;
					}
					else
					{
						result.Sucesso = true;
					}
				}
				else
				{
					result.Sucesso = true;
				}
			}
			else
			{
				xml = null;
				result.From(envio);
			}
			return result;
		}

		#endregion


		#region CancelarNfseEnvio

		/// <summary>
		/// Cancels an NFS-e with one attempt on a freshly built cancellation proxy instead of the
		/// retrying helpers. Success requires a RetCancelamento in the reply; a message list alone
		/// only supplies the code and text.
		/// </summary>
		public ItemResult<CancelarNfseResposta> ExecutaServico(CancelarNfseEnvio DADOS, out string xml)
		{
			var result = new ItemResult<CancelarNfseResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);

			var consulta = new ItemResult<string>
			{
				Dados = null,
				Sucesso = false,
			};
			try
			{
				// A new proxy on each call; it is not one of the two proxies that Dispose
				// releases.
				var obj = CriarObjetoWebServicePrefeitura();

				obj.ClientCertificates.Add(CurrentCertificado);

				// Ten-second timeout (10000 ms), far shorter than the 60000 and 120000 ms the
				// other proxies use.
				obj.Timeout = 10000;

				xml = xml.Replace("xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"");

				// The operation is found by reflection; a missing cancelarNfse gives a null
				// MethodInfo, and the exception that follows is reported as ERRO-WS.
				var m = obj.GetType().GetMethod("cancelarNfse");

				consulta.Dados = (string)m.Invoke(obj, new object[] { xml });

				consulta.Sucesso = true;
			}
			catch (Exception e)
			{
				consulta.Codigo = "ERRO-WS";
				consulta.Mensagem = e.Message;
			}

			if (consulta.Sucesso)
			{
				xml = consulta.Dados;

				// The reply's ABRASF/arquivos namespace is turned back into the plain nfse.xsd one
				// before GetObject parses it, undoing the swap made on the request.
				xml = xml.Replace("xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"", "xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");

				result.Dados = NFSeService.GetObject<CancelarNfseResposta>(xml);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";

					result.Sucesso = false;
				}
				else
				{
					// Items may hold both a RetCancelamento and a ListaMensagemRetorno, so each is
					// searched for by type, and either may be absent.
					var retCancelamento = (RetCancelamento)result.Dados.Items.Where(f => f is RetCancelamento).FirstOrDefault();
					var listaMensagemRetorno = (ListaMensagemRetorno)result.Dados.Items.Where(f => f is ListaMensagemRetorno).FirstOrDefault();

					if (retCancelamento != null)
					{
						result.Sucesso = true;
					}

					// When messages exist, the first one's code and text are copied, but Sucesso
					// still follows whether a RetCancelamento arrived: both together mean success
					// with a message.
					if (listaMensagemRetorno != null && listaMensagemRetorno.MensagemRetorno != null && listaMensagemRetorno.MensagemRetorno.Length > 0)
					{
						result.Codigo = listaMensagemRetorno.MensagemRetorno[0].Codigo;
						result.Mensagem = listaMensagemRetorno.MensagemRetorno[0].Mensagem;
						result.Sucesso = (retCancelamento != null);
					}
				}
			}
			else
			{
				xml = null;
				result.From(consulta);
			}
			return result;
		}


		/// <summary>
		/// Builds a cancellation confirmation locally without contacting any service, echoing the
		/// request's IdentificacaoNfse; xml receives the serialized fake reply.
		/// </summary>
		public ItemResult<CancelarNfseResposta> ExecutaServicoTestes(CancelarNfseEnvio DADOS, out string xml)
		{
			var result = new ItemResult<CancelarNfseResposta>
			{
				Sucesso = true
			};

			result.Dados = new CancelarNfseResposta();
			var retCancelamento = new RetCancelamento();
			result.Dados.Items = new object[] { retCancelamento };

			retCancelamento.Confirmacao = new tcConfirmacaoCancelamento();
			// DateTime.Now.ToString() uses the current culture, so the text format follows the
			// machine's regional settings.
			retCancelamento.Confirmacao.DataHoraCancelamento = DateTime.Now.ToString();
			retCancelamento.Confirmacao.Pedido = new tcPedidoCancelamento();
			retCancelamento.Confirmacao.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
			retCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento = "E506";
			retCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse = DADOS.Pedido.InfPedidoCancelamento.IdentificacaoNfse;
			// The id is pedidoCancelamento_1_ followed by today's year, month and day as eight
			// digits in yyyyMMdd order.
			retCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.id = string.Format("pedidoCancelamento_{0}_{1}", 1, DateTime.Today.ToString("yyyyMMdd"));

			xml = GetXML(result.Dados);


			return result;
		}


		#endregion


		/// <summary>
		/// Local simulation of a batch receipt: NumeroLote, DataRecebimento and a protocol string, in
		/// the order of the real reply (the Thema flow reads the protocol as Items[2]).
		/// </summary>
		public ItemResult<EnviarLoteRpsResposta> ExecutaServicoTestes(EnviarLoteRpsEnvio DADOS, out string xml)
		{
			xml = null;

			var result = new ItemResult<EnviarLoteRpsResposta>
			{
				Dados = new EnviarLoteRpsResposta(),
				Sucesso = true
			};

			result.Dados.ItemsElementName = new ItemsChoiceType3[] { ItemsChoiceType3.NumeroLote, ItemsChoiceType3.DataRecebimento, ItemsChoiceType3.Protocolo };
			// Random is seeded with 566, so the suffix is the same on every call. Next(8999, 9999)
			// yields 8999 to 9998, and the format pads it to nine digits, so 9123 would become
			// 000009123.
			result.Dados.Items = new object[] { DADOS.LoteRps.NumeroLote, DateTime.Now, "AQ0022382G2014P" + new Random(566).Next(8999, 9999).ToString("000000000") };

			return result;
		}


		/// <summary>
		/// Builds a fake issued NFS-e from the first RPS of the lot without any network call; the
		/// other RPS are ignored. xml receives only the serialized tcCompNfse, not the whole reply.
		/// </summary>
		public ItemResult<GerarNfseResposta> ExecutaServicoTestes(GerarNfseEnvio DADOS, int link, out string xml)
		{
			xml = null;

			var result = new ItemResult<GerarNfseResposta>
			{
				Dados = new GerarNfseResposta(),
				Sucesso = true
			};

			result.Dados.DataRecebimento = DateTime.Now;
			result.Dados.DataRecebimentoSpecified = true;

			var tcNfse = new tcNfse();
			tcNfse.versao = "1.00";

			// link is padded to 11 digits, its last 7 kept and padded back to 11, then the year is
			// prefixed. Example: link 123456789 gives 00123456789, then 3456789, then 00003456789,
			// and Numero becomes the current year followed by that.
			var numero = link.ToString("00000000000");
			numero = numero.Substring(numero.Length - 7, 7).PadLeft(11, '0');

			tcNfse.InfNfse = new tcInfNfse();
			// Next(0, 9999) gives 0 to 9998, padded to four digits between two h letters, so 42
			// gives h0042h; an unseeded Random makes it vary from call to call.
			tcNfse.InfNfse.CodigoVerificacao = "h" + new Random().Next(0, 9999).ToString("0000") + "h";
			tcNfse.InfNfse.Numero = (DateTime.Today.Year).ToString() + numero;
			tcNfse.InfNfse.Competencia = DADOS.LoteRps.ListaRps[0].InfRps.DataEmissao;
			tcNfse.InfNfse.DataEmissao = DateTime.Now;

			tcNfse.InfNfse.ConstrucaoCivil = DADOS.LoteRps.ListaRps[0].InfRps.ConstrucaoCivil;
			tcNfse.InfNfse.IdentificacaoRps = DADOS.LoteRps.ListaRps[0].InfRps.IdentificacaoRps;
			tcNfse.InfNfse.IncentivadorCultural = DADOS.LoteRps.ListaRps[0].InfRps.IncentivadorCultural;
			if (DADOS.LoteRps.ListaRps[0].InfRps.IntermediarioServico != null)
			{
				tcNfse.InfNfse.IntermediarioServico = new tcIdentificacaoIntermediario
				{
					CpfCnpj = DADOS.LoteRps.ListaRps[0].InfRps.IntermediarioServico.IdentificacaoIntermediario.CpfCnpj,
					InscricaoMunicipal = DADOS.LoteRps.ListaRps[0].InfRps.IntermediarioServico.IdentificacaoIntermediario.InscricaoMunicipal,
				};
			}
			tcNfse.InfNfse.NaturezaOperacao = DADOS.LoteRps.ListaRps[0].InfRps.NaturezaOperacao;
			tcNfse.InfNfse.OptanteSimplesNacional = DADOS.LoteRps.ListaRps[0].InfRps.OptanteSimplesNacional;
			// The issuing body always reports Uf RS, whatever Program.Lic holds.
			tcNfse.InfNfse.OrgaoGerador = new tcIdentificacaoOrgaoGerador
			{
				CodigoMunicipio = CodigoIBGE,
				Uf = "RS",
			};
			tcNfse.InfNfse.OutrasInformacoes = "NFS-e gerada localmente para teste. NÃO TEM VALOR JURÍDICO NEM FISCAL.";
			tcNfse.InfNfse.PrestadorServico = new tcDadosPrestador
			{
				Endereco = new tcEndereco
				{
					Bairro = Program.Lic.Bairro,
					Cep = Int32.Parse(Program.Lic.CEP.Replace("-", "")),
					CepSpecified = true,
					CodigoMunicipio = CodigoIBGE,
					CodigoMunicipioSpecified = true,
					Endereco = Program.Lic.Endereco,
					Uf = Program.Lic.UF,
				},
				NomeFantasia = Program.Lic.Nome,
				RazaoSocial = Program.Lic.Nome,
				Contato = new tcContato
				{
					Telefone = DADOS.LoteRps.ListaRps[0].InfRps.Prestador.Telefone,
					Email = DADOS.LoteRps.ListaRps[0].InfRps.Prestador.Email,
				},
				IdentificacaoPrestador = DADOS.LoteRps.ListaRps[0].InfRps.Prestador,
			};
			tcNfse.InfNfse.RegimeEspecialTributacao = DADOS.LoteRps.ListaRps[0].InfRps.RegimeEspecialTributacao;
			tcNfse.InfNfse.RegimeEspecialTributacaoSpecified = DADOS.LoteRps.ListaRps[0].InfRps.RegimeEspecialTributacaoSpecified;
			tcNfse.InfNfse.Servico = DADOS.LoteRps.ListaRps[0].InfRps.Servico;
			tcNfse.InfNfse.TomadorServico = DADOS.LoteRps.ListaRps[0].InfRps.Tomador;
			tcNfse.InfNfse.ValorCreditoSpecified = false;

			result.Dados.Item = new GerarNfseRespostaListaNfse
			{
				CompNfse = new tcCompNfse[] 
				{ 
					new tcCompNfse
					{
						Nfse = tcNfse,
					}
				},
			};

			xml = GetXML(new tcCompNfse { Nfse = tcNfse });

			return result;
		}


		#region Assinatura

		/// <summary>
		/// Signs a cancellation request for the Thema flow: serializes it as ISO-8859-1 with the
		/// ABRASF/arquivos namespace, signs the text through AssinarThema, then parses the signed
		/// text and copies only Pedido.Signature into DADOS. DADOS is left untouched when signing
		/// fails.
		/// </summary>
		public InfoResult Assinar(CancelarNfseEnvio DADOS)
		{
			var result = new InfoResult();
			result.Sucesso = false;

			// With ISO-8859-1, XmlTextWriter declares that encoding in the XML header, and
			// GetObject looks for that name to choose matching bytes when parsing the signed text.
			var xml = GetXML(DADOS, "", Encoding.GetEncoding("ISO-8859-1"));
			xml = xml.Replace("xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"");

			var xmlAssinado = (string)null;

			result = AssinarThema(xml, out xmlAssinado);
			if (result.Sucesso)
			{
				var _dados = NFSeService.GetObject<CancelarNfseEnvio>(xmlAssinado);

				// Only the signature is taken from the parsed copy; the rest of DADOS stays as it
				// was, so a later serialization must yield the same signed content for the
				// signature to verify.
				DADOS.Pedido.Signature = _dados.Pedido.Signature;
			}

			return result;
		}


		/// <summary>
		/// Signs raw XML text and reports the outcome. Sucesso starts true and is cleared by a
		/// missing certificate or a signing error. The text decides what is signed: a closing
		/// InfRps tag means a lot, and a closing Pedido tag means a cancellation. Text with neither
		/// leaves xmlAssinado empty and Sucesso true.
		/// </summary>
		public InfoResult AssinarThema(string xmlEnvio, out string xmlAssinado)
		{
			var result = new InfoResult();
			result.Sucesso = true;

			xmlAssinado = "";

			if (CurrentCertificado == null)
			{
				result.Codigo = "ERRO-CERTIFICADO";
				if (string.IsNullOrEmpty(NFSeService.fCertificado))
				{
					result.Mensagem = "Nenhum certificado informado!";
				}
				else
				{
					result.Mensagem = string.Format("Erro ao carregar o certificado [{0}]", NFSeService.fCertificado);
				}
				result.Sucesso = false;
			}
			else
			{
				var error = (string)null;

				if (xmlEnvio.Contains("</InfRps>"))
				{
					xmlAssinado = this.AssinarXml(xmlEnvio, "Rps", "InfRps", CurrentCertificado, ref error);
					if (result.Sucesso && !string.IsNullOrEmpty(error))
					{
						result.Sucesso = false;
						result.Mensagem = error;
					}
					//
					// Assina o arquivo completo
					// 
					if (result.Sucesso)
					{
						// The lot is signed after each Rps, so the enveloped lot signature covers
						// the RPS signatures already appended; reversing the order would leave
						// them outside it.
						xmlAssinado = this.AssinarXml(xmlAssinado, "EnviarLoteRpsEnvio", "LoteRps", CurrentCertificado, ref error);
						if (!string.IsNullOrEmpty(error))
						{
							result.Sucesso = false;
							result.Mensagem = error;
						}
					}
				}
				else if (xmlEnvio.Contains("</Pedido>"))
				{
					// For a cancellation only InfPedidoCancelamento is signed, and on error
					// xmlAssinado is set to null.
					xmlAssinado = this.AssinarXml(xmlEnvio, "Pedido", "InfPedidoCancelamento", CurrentCertificado, ref error);
					if (!string.IsNullOrEmpty(error))
					{
						xmlAssinado = null;
						result.Sucesso = false;
						result.Mensagem = error;
					}
				}
			}

			return result;
		}


		/// <summary>
		/// Adds an enveloped XML signature after each tagAtributoId child of every tagAssinatura
		/// element and returns the document text. On any failure it returns null and puts the full
		/// exception text, stack trace included, into erroAssinatura.
		/// </summary>
		private string AssinarXml(string xmlString, string tagAssinatura, string tagAtributoId, X509Certificate2 certificado, ref string erroAssinatura)
		{
			string result = null;
			erroAssinatura = null;
			try
			{
				//
				// Pega a nota e coloca no XML
				//
				XmlDocument xmlDoc = new XmlDocument();
				// PreserveWhitespace false drops insignificant whitespace before the digest is
				// computed, and a null XmlResolver keeps LoadXml from fetching external resources.
				xmlDoc.PreserveWhitespace = false;
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(xmlString);

				// Both tags must exist somewhere in the document; each check throws with its own
				// numbered message, which the catch turns into erroAssinatura.
				if (xmlDoc.GetElementsByTagName(tagAssinatura).Count == 0)
				{
					throw new Exception("A tag de assinatura " + tagAssinatura.Trim() + " não existe no XML. (Código do Erro: 5)");
				}

				if (xmlDoc.GetElementsByTagName(tagAtributoId).Count == 0)
				{
					throw new Exception("A tag de assinatura " + tagAtributoId.Trim() + " não existe no XML. (Código do Erro: 4)");
				}

				XmlNodeList elemList = xmlDoc.GetElementsByTagName(tagAssinatura);

				foreach (XmlNode node in elemList)
				{
					// Only direct children of the signing element are examined, matched by exact,
					// case-sensitive name.
					foreach (XmlNode item in node.ChildNodes)
					{
						if (item.Name.Equals(tagAtributoId))
						{
							// A child already followed by a Signature sibling is skipped, so
							// signing the same text twice does not add a second signature.
							if ((item.NextSibling == null) || (!item.NextSibling.Name.Equals("Signature")))
							{
								Reference reference = new Reference();
								// The reference points at the child's Id or id attribute, so
								// Id="rps15" gives #rps15; with neither attribute the empty Uri
								// makes the reference cover the whole document.
								reference.Uri = "";
								XmlElement childElem = (XmlElement)item;
								if (childElem.GetAttributeNode("Id") != null)
								{
									reference.Uri = "#" + childElem.GetAttributeNode("Id").Value;
								}
								else if (childElem.GetAttributeNode("id") != null)
								{
									reference.Uri = "#" + childElem.GetAttributeNode("id").Value;
								}

								//
								// Create a SignedXml object
								//
								SignedXml signedXml = new SignedXml(xmlDoc);

								// The certificate must expose its private key; BuscaNome only
								// offers certificates whose HasPrivateKey is true.
								signedXml.SigningKey = certificado.PrivateKey;

								// The enveloped transform removes the Signature element from the
								// referenced content, which matters when the empty Uri covers the
								// whole document the Signature is then added to.
								XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
								reference.AddTransform(env);

								//
								// uso de c14n: consertar (tirar) namespace xmlns=""
								//
								XmlDsigC14NTransform c14Transform = new XmlDsigC14NTransform();
								reference.AddTransform(c14Transform);

								signedXml.AddReference(reference);

								//
								// Include public key info
								//
								KeyInfo keyInfo = new KeyInfo();
								// KeyInfo embeds the certificate, so a verifier can take the
								// public key from the signature itself.
								keyInfo.AddClause(new KeyInfoX509Data((X509Certificate)certificado));
								signedXml.KeyInfo = keyInfo;

								//
								// Compute the signature
								//
								signedXml.ComputeSignature();

								//
								// Append the element to the XML document
								//
								XmlElement sig = signedXml.GetXml();

								// The Signature becomes the last child of the tagAssinatura
								// element; when the signed child was the last one, it is now that
								// child's next sibling, the position the check above looks for.
								node.AppendChild(xmlDoc.ImportNode(sig, true));
							}
						}
					}
				}

				XmlDocument doc = new XmlDocument();
				doc.PreserveWhitespace = false;
				doc = xmlDoc;
				result = doc.OuterXml;
			}
			catch (Exception e)
			{
				erroAssinatura = e.ToString();
			}

			return result;
		}

		#endregion

		#endregion


		#region NFS-e

		/// <summary>
		/// Thin wrappers that only choose the proxy and the operation name; names are matched
		/// exactly, so the casing in each string decides which service operation is called.
		/// </summary>
		public ItemResult<string> CancelarNfse(string nfseDadosMsg)
		{
			return RemoteInvokeGeracao(nfseDadosMsg, "CancelarNfse");
		}

		/// <summary>
		/// Lot reception goes through the query proxy, while CancelarNfse and GerarNfse use the
		/// generation proxy.
		/// </summary>
		public ItemResult<string> RecepcionarLoteRps(string nfseDadosMsg)
		{
			return RemoteInvokeConsulta(nfseDadosMsg, "recepcionarLoteRps");
		}

		public ItemResult<string> GerarNfse(string nfseDadosMsg)
		{
			return RemoteInvokeGeracao(nfseDadosMsg, "GerarNfse");
		}

		public ItemResult<string> ConsultarSituacaoLoteRps(string nfseDadosMsg)
		{
			return RemoteInvokeConsulta(nfseDadosMsg, "ConsultarSituacaoLoteRps");
		}

		public ItemResult<string> ConsultarNfse(string nfseDadosMsg)
		{
			return RemoteInvokeConsulta(nfseDadosMsg, "ConsultarNfse");
		}

		public ItemResult<string> ConsultarLoteRps(string nfseDadosMsg)
		{
			return RemoteInvokeConsulta(nfseDadosMsg, "ConsultarLoteRps");
		}

		/// <summary>
		/// Differs from ConsultarLoteRps only in the lower-case operation name used by the Thema
		/// lot query.
		/// </summary>
		public ItemResult<string> consultarLoteRps(string nfseDadosMsg)
		{
			return RemoteInvokeConsulta(nfseDadosMsg, "consultarLoteRps");
		}


		/// <summary>
		/// Invokes a named operation on the query proxy by reflection and returns the raw reply
		/// text. It stops at the first success or when the operation is missing, and otherwise
		/// makes up to five attempts, returning the last error's code and message.
		/// </summary>
		public ItemResult<string> RemoteInvokeConsulta(string nfseDadosMsg, string metodo)
		{
			var result = new ItemResult<string>();

			result.Codigo = string.Empty;

			if (ServiceObjectConsulta == null)
			{
				result.Codigo = "ERRO-WS";
				result.Mensagem = "Serviço não identificado!";
				result.Sucesso = false;
			}
			else
			{
				var tentativas = 5;

				for (var tentativa = 1; tentativa <= tentativas; tentativa++)
				{
					if (ServiceObjectConsulta != null)
					{
						// Before every attempt, the first included, the proxy is disposed, a
						// garbage collection is forced and DateUtil.Sleep(1) pauses; the same
						// proxy object is then reused.
						ServiceObjectConsulta.Dispose();

						System.GC.Collect();

						DateUtil.Sleep(1);
					}

					// The certificate is added on each attempt, and the timeout is 120000 ms, two
					// minutes.
					ServiceObjectConsulta.ClientCertificates.Add(CurrentCertificado);
					ServiceObjectConsulta.Timeout = 120000;

					var methodInfoConsultar = ServiceObjectConsulta.GetType().GetMethod(metodo);
					if (methodInfoConsultar != null)
					{
						try
						{
							// Two-parameter operations receive the header XML from GetNfseCabecMsg
							// first and the data second; one-parameter operations get the data
							// alone, after a per-code namespace rewrite.
							if (methodInfoConsultar.GetParameters().Length == 2)
							{
								result.Dados = methodInfoConsultar.Invoke(ServiceObjectConsulta, new object[2] { GetNfseCabecMsg(), nfseDadosMsg }).ToString();
							}
							else if (CodigoIBGE == 4313201)
							{
								// For 4313201 the plain nfse.xsd default namespace declaration is
								// removed entirely. The rewritten text stays in nfseDadosMsg, so
								// later attempts find nothing left to replace.
								nfseDadosMsg = nfseDadosMsg.Replace("xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "");

								result.Dados = methodInfoConsultar.Invoke(ServiceObjectConsulta, new object[1] { nfseDadosMsg }).ToString();
							}
							else if (CodigoIBGE == 4307708 || CodigoIBGE == 4312401 || CodigoIBGE == 4313508 || CodigoIBGE == 4302105)
							{
								// These four codes get the ABRASF/arquivos namespace; the new text
								// no longer matches the search string, so a retry does not replace
								// it twice.
								nfseDadosMsg = nfseDadosMsg.Replace("xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"");

								result.Dados = methodInfoConsultar.Invoke(ServiceObjectConsulta, new object[1] { nfseDadosMsg }).ToString();
							}
							result.Sucesso = true;
						}
						catch (Exception e)
						{
							// Invoke wraps service errors in a TargetInvocationException, so the
							// inner exception carries the useful text; an inner message mentioning
							// SSL/TLS gets its own code.
							if (e.InnerException != null && e.InnerException.Message.Contains("SSL/TLS"))
							{
								result.Codigo = "ERRO-WS (SSL/TLS)";
							}
							else
							{
								result.Codigo = "ERRO-WS";
							}

							result.Sucesso = false;

							if (e.InnerException != null)
							{
								result.Mensagem = e.InnerException.Message;
							}
							else
							{
								result.Mensagem = e.Message;
							}

							// A failed attempt moves on to the next one, while the break below
							// ends the loop after a success.
							continue;
						}
						break;
					}
					else
					{
						result.Codigo = "ERRO-WS";
						result.Mensagem = string.Format("Método não encontrado para o serviço ({0})", metodo);
						result.Sucesso = false;
						break;
					}
				}
			}

			return result;
		}


		/// <summary>
		/// Same attempt loop as RemoteInvokeConsulta, on the generation proxy, with DoEvents
		/// instead of a pause between attempts, a 60000 ms timeout and its own namespace rules.
		/// </summary>
		private ItemResult<string> RemoteInvokeGeracao(string nfseDadosMsg, string metodo)
		{
			var result = new ItemResult<string>();

			result.Codigo = string.Empty;

			if (ServiceObjectGeracao == null)
			{
				result.Codigo = "ERRO-WS";
				result.Mensagem = "Serviço não identificado!";
				result.Sucesso = false;
			}
			else
			{
				var tentativas = 5;

				for (var tentativa = 1; tentativa <= tentativas; tentativa++)
				{
					if (ServiceObjectGeracao != null)
					{
						ServiceObjectGeracao.Dispose();

						System.GC.Collect();

						DateUtil.DoEvents();
					}

					ServiceObjectGeracao.ClientCertificates.Add(CurrentCertificado);
					ServiceObjectGeracao.Timeout = 60000;

					var methodInfoConsultar = ServiceObjectGeracao.GetType().GetMethod(metodo);
					if (methodInfoConsultar != null)
					{
						try
						{
							if (methodInfoConsultar.GetParameters().Length == 2)
							{
								result.Dados = methodInfoConsultar.Invoke(ServiceObjectGeracao, new object[2] { GetNfseCabecMsg(), nfseDadosMsg }).ToString();
							}
							else if (CodigoIBGE == 4313201)
							{
								nfseDadosMsg = nfseDadosMsg.Replace("xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "");

								result.Dados = methodInfoConsultar.Invoke(ServiceObjectGeracao, new object[1] { nfseDadosMsg }).ToString();
							}
							else if (CodigoIBGE == 4307708 || CodigoIBGE == 4312401)
							{
								// Here only 4307708 and 4312401 always switch to the
								// ABRASF/arquivos namespace; 4313508 and 4302105 follow the rule
								// in the next branch.
								nfseDadosMsg = nfseDadosMsg.Replace("xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"");

								result.Dados = methodInfoConsultar.Invoke(ServiceObjectGeracao, new object[1] { nfseDadosMsg }).ToString();
							}
							else if (CodigoIBGE == 4313508 || CodigoIBGE == 4302105)
							{
								// For 4313508 and 4302105, operations whose name contains "CANCELA"
								// keep the nfse.xsd namespace. All other operations get the
								// ABRASF/arquivos namespace.
								if (!methodInfoConsultar.Name.ToUpper().Contains("CANCELA"))
								{
									nfseDadosMsg = nfseDadosMsg.Replace("xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"");
								}
								result.Dados = methodInfoConsultar.Invoke(ServiceObjectGeracao, new object[1] { nfseDadosMsg }).ToString();
							}
							result.Sucesso = true;
						}
						catch (Exception e)
						{
							if (e.InnerException != null && e.InnerException.Message.Contains("SSL/TLS"))
							{
								result.Codigo = "ERRO-WS (SSL/TLS)";
							}
							else
							{
								result.Codigo = "ERRO-WS";
							}

							result.Sucesso = false;

							if (e.InnerException != null)
							{
								result.Mensagem = e.InnerException.Message;
							}
							else
							{
								result.Mensagem = e.Message;
							}

							continue;
						}
						break;
					}
					else
					{
						result.Codigo = "ERRO-WS";
						result.Mensagem = string.Format("Método não encontrado para o serviço ({0})", metodo);
						result.Sucesso = false;
						break;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Deserializes XML text into T and returns default(T), null for reference types, when it
		/// cannot. Callers treat that null as a failed communication with the service.
		/// </summary>
		public static T GetObject<T>(string xml, bool evento = false)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(T));
			// With evento set, unknown elements, nodes or unreferenced objects make the handlers
			// throw, so such input fails instead of being skipped quietly.
			if (evento)
			{
				serializer.UnknownElement += new XmlElementEventHandler(xs_UnknownElement);
				serializer.UnknownNode += new XmlNodeEventHandler(xs_UnknownNode);
				serializer.UnreferencedObject += new UnreferencedObjectEventHandler(xs_UnreferencedObject);
			}
			var outStream = (MemoryStream)null;
			try
			{
				// Bytes are chosen to match the declared encoding: text mentioning ISO-8859-1 in
				// either of these two casings is encoded as Latin-1, anything else as UTF-8. The
				// search covers the whole text, not only the XML declaration.
				if (xml.Contains("ISO-8859-1") || xml.Contains("iso-8859-1"))
				{
					outStream = new MemoryStream(StringToISO88591ByteArray(xml));
				}
				else
				{
					outStream = new MemoryStream(StringToUTF8ByteArray(xml));
				}
				var tr = new XmlTextWriter(outStream, System.Text.Encoding.UTF8);

				var _result = (T)serializer.Deserialize(outStream);

				return _result;
			}
			catch (System.InvalidOperationException _ex)
			{
				// XmlSerializer reports the failing line and column in brackets; these positions
				// near the start of the document lead to one retry after rewriting namespaces. An
				// error at any other position returns default(T).
				if (_ex.Message.Contains("(2, 2)") ||
					_ex.Message.Contains("(1, 40)") ||
					_ex.Message.Contains("(1, 4") || _ex.Message.Contains("(1, 2"))
				{
					// The retry turns the ABRASF/arquivos namespace, the ii prefix declaration and
					// the xsi declaration into the plain nfse.xsd default namespace, and strips
					// every occurrence of ii: anywhere in the text.
					xml = xml.Replace("xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"", 
						"xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");

					xml = xml.Replace("xmlns:ii=\"urn:DBSeller\"", 
						"xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");
					xml = xml.Replace("ii:", "");

					xml = xml.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"",
						"xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");

					try
					{
						if (xml.Contains("ISO-8859-1") || xml.Contains("iso-8859-1"))
						{
							outStream = new MemoryStream(StringToISO88591ByteArray(xml));
						}
						else
						{
							outStream = new MemoryStream(StringToUTF8ByteArray(xml));
						}
						var tr = new XmlTextWriter(outStream, System.Text.Encoding.UTF8);

						var _result = (T)serializer.Deserialize(outStream);

						return _result;
					}
					catch (Exception ex)
					{
						// A failure on the retry is swallowed and falls through to default(T).
						var msg = ex.Message;
					}
				}
			}
			catch (Exception e)
			{
				var msg = e.Message;
			}
			finally
			{
				// Only the stream assigned last is disposed here.
				if (outStream != null)
					outStream.Dispose();
			}
			return default(T);
		}

		/// <summary>
		/// These handlers are attached only when GetObject is called with evento true.
		/// </summary>
		private static void xs_UnreferencedObject(object sender, System.Xml.Serialization.UnreferencedObjectEventArgs e)
		{
			throw new InvalidOperationException("Objeto não referenciado no XML.");
		}

		private static void xs_UnknownNode(object sender, System.Xml.Serialization.XmlNodeEventArgs e)
		{
			throw new InvalidOperationException("Nó desconhecido no XML.");
		}

		private static void xs_UnknownElement(object sender, System.Xml.Serialization.XmlElementEventArgs e)
		{
			throw new InvalidOperationException("Elemento desconhecido no XML.");
		}

		/// <summary>
		/// Encodes the text as UTF-8 for the serializer; GetBytes adds no byte order mark.
		/// </summary>
		private static byte[] StringToUTF8ByteArray(string pXmlString)
		{
			System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
			byte[] byteArray = encoding.GetBytes(pXmlString);
			return byteArray;
		}

		/// <summary>
		/// Characters outside Latin-1 are replaced by the encoder's fallback character, normally a
		/// question mark.
		/// </summary>
		private static byte[] StringToISO88591ByteArray(string pXmlString)
		{
			var e = System.Text.Encoding.GetEncoding("ISO-8859-1");
			byte[] byteArray = e.GetBytes(pXmlString);
			return byteArray;
		}

		/// <summary>
		/// Loads &lt;codigo&gt;.jpg from the entry assembly's folder, e.g. 123.jpg for code 123. A
		/// missing or unreadable file gives null; the returned Image keeps the file open until it
		/// is disposed.
		/// </summary>
		public static Image GetImagem(string codigo)
		{
			var logo = string.Format("{0}.jpg", codigo);
			logo = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), logo);

			Image image = null;
			if (ArquivoUtil.ExisteArquivo(logo))
			{
				try
				{
					image = Image.FromFile(logo);
				}
				catch (Exception)
				{
					image = null;
				}
			}
			return image;
		}

		/// <summary>
		/// Loads any image file and re-encodes it as PNG bytes; a missing or unreadable file yields
		/// null. The Image is disposed after saving, so the file is released.
		/// </summary>
		public static byte[] GetImagemBytesFromImage(string arquivo)
		{
			byte[] imageByte = null;

			Image image = null;
			if (ArquivoUtil.ExisteArquivo(arquivo))
			{
				try
				{
					image = Image.FromFile(arquivo);
				}
				catch (Exception)
				{
					image = null;
				}
			}
			if (image != null)
			{
				using (var ms = new MemoryStream())
				{
					image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
					imageByte = ms.ToArray();
				}
				image.Dispose();
			}
			return imageByte;
		}

		#endregion


		/// <summary>
		/// Compares the licensed city name, trimmed and upper-cased with the current culture,
		/// against a short list; accented and unaccented spellings are both accepted where listed.
		/// Names mapped to false and every unlisted name return false.
		/// </summary>
		public static bool SuporteTransmissaoHomologacao()
		{
			if (Program.Lic.Cidade.ToUpper().Trim() == "NOVA PETRÓPOLIS" || Program.Lic.Cidade.ToUpper().Trim() == "NOVA PETROPOLIS")
			{
				return true;
			}
			if (Program.Lic.Cidade.ToUpper().Trim() == "PORTO ALEGRE")
			{
				return true;
			}
			if (Program.Lic.Cidade.ToUpper().Trim() == "ESTEIO")
			{
				return false;
			}
			if (Program.Lic.Cidade.ToUpper().Trim() == "MONTENEGRO")
			{
				return true;
			}
			if (Program.Lic.Cidade.ToUpper().Trim() == "OSÓRIO" || Program.Lic.Cidade.ToUpper().Trim() == "OSORIO")
			{
				return false;
			}
			if (Program.Lic.Cidade.ToUpper().Trim() == "ROLANTE")
			{
				return true;
			}
			return false;
		}


		/// <summary>
		/// Maps code and mode to the full name of the generated query proxy class, with {0} filled
		/// from CodigoIBGE. Example: 4307708 in Homologacao gives
		/// Garlavel.HNFSe_4307708_Consulta.NFSEconsulta.
		/// </summary>
		private string GetServicoClassNameConsulta(int codigo, Modos modo)
		{
			var classe = (string)null;
			if (codigo == 4314902)
			{
				if (modo == Modos.Homologacao)
				{
					classe = "Garlavel.HNFSe_{0}.NfseWSService";
				}
				else
				{
					classe = "Garlavel.PNFSe_{0}.NfseWSService";
				}
			}
			else if (codigo == 4307708)
			{ 
				if (modo == Modos.Homologacao)
				{
					classe = "Garlavel.HNFSe_{0}_Consulta.NFSEconsulta";
				}
				else
				{
					classe = "Garlavel.PNFSe_{0}_Consulta.NFSEconsulta";
				}
			}
			else if (codigo == 4312401)
			{
				if (modo == Modos.Homologacao)
				{
					classe = "Garlavel.HNFSe_{0}_Consulta.NFSEconsulta";
				}
				else
				{
					classe = "Garlavel.PNFSe_{0}_Consulta.NFSEconsulta";
				}
			}
			else if (codigo == 4313508 || codigo == 4302105)
			{
				// 4313508 and 4302105 share one class whose name has no placeholder, so the
				// formatted code does not change it.
				if (modo == Modos.Homologacao)
				{
					classe = "Garlavel.HNFSe_4313508.DBSellerService";
				}
				else
				{
					classe = "Garlavel.PNFSe_4313508.DBSellerService";
				}
			}
			else if (codigo == 4313201)
			{
				// 4313201 has only the P-prefixed class, whatever the mode.
				classe = "Garlavel.PNFSe_{0}.BasicHttpBinding_INFSEConsultas";
			}
			else
			{
				// Any other code gets a BasicHttpBinding class under its own code; if no such type
				// exists, the constructor throws.
				if (modo == Modos.Homologacao)
				{
					classe = "Garlavel.HNFSe_{0}.BasicHttpBinding_INFSEConsultas";
				}
				else
				{
					classe = "Garlavel.PNFSe_{0}.BasicHttpBinding_INFSEConsultas";
				}
			}
			return classe = string.Format(classe, CodigoIBGE);
		}


		/// <summary>
		/// Same mapping for the generation proxy: Remessa classes replace the Consulta ones for
		/// 4307708 and 4312401, and INFSEGeracao replaces INFSEConsultas by default.
		/// </summary>
		private string GetServicoClassNameGeracao(int codigo, Modos modo)
		{
			var classe = (string)null;
			if (codigo == 4314902)
			{
				if (modo == Modos.Homologacao)
				{
					classe = "Garlavel.HNFSe_{0}.NfseWSService";
				}
				else
				{
					classe = "Garlavel.PNFSe_{0}.NfseWSService";
				}
			}
			else if (codigo == 4307708)
			{
				if (modo == Modos.Homologacao)
				{
					classe = "Garlavel.HNFSe_{0}_Remessa.NFSEremessa";
				}
				else
				{
					classe = "Garlavel.PNFSe_{0}_Remessa.NFSEremessa";
				}
			}
			else if (codigo == 4312401)
			{
				if (modo == Modos.Homologacao)
				{
					classe = "Garlavel.HNFSe_{0}_Remessa.NFSEremessa";
				}
				else
				{
					classe = "Garlavel.PNFSe_{0}_Remessa.NFSEremessa";
				}
			}
			else if (codigo == 4313508 || codigo == 4302105)
			{
				if (modo == Modos.Homologacao)
				{
					classe = "Garlavel.HNFSe_4313508.DBSellerService";
				}
				else
				{
					classe = "Garlavel.PNFSe_4313508.DBSellerService";
				}
			}
			else if (codigo == 4313201)
			{
				classe = "Garlavel.PNFSe_{0}.BasicHttpBinding_INFSEGeracao";
			}
			else
			{
				if (modo == Modos.Homologacao)
				{
					classe = "Garlavel.HNFSe_{0}.BasicHttpBinding_INFSEGeracao";
				}
				else
				{
					classe = "Garlavel.PNFSe_{0}.BasicHttpBinding_INFSEGeracao";
				}
			}
			return classe = string.Format(classe, CodigoIBGE);
		}


		/// <summary>
		/// Stores code and mode, then creates both proxies with a 120000 ms timeout.
		/// Assembly.GetType returns null for a class name it cannot find, and
		/// Activator.CreateInstance then throws, so an unsupported code fails here.
		/// </summary>
		public NFSeService(Int32 codigo, Modos modo)
		{
			CodigoIBGE = codigo;

			fModo = modo;

			// The national environment uses no municipal proxies, so both stay null.
			if (Program.AMBIENTENACIONAL)
			{
				return;
			}

			var tipo = (Type)null;
			try
			{
				tipo = this.GetType().Assembly.GetType(GetServicoClassNameConsulta(codigo, modo));
			}
			catch (Exception)
			{
				tipo = null;
			}
			ServiceObjectConsulta = (SoapHttpClientProtocol)Activator.CreateInstance(tipo);
			ServiceObjectConsulta.Timeout = 120000;

			var _tipo = (Type)null;
			try
			{
				_tipo = this.GetType().Assembly.GetType(GetServicoClassNameGeracao(codigo, modo));
			}
			catch (Exception)
			{
				_tipo = null;
			}
			ServiceObjectGeracao = (SoapHttpClientProtocol)Activator.CreateInstance(_tipo);
			ServiceObjectGeracao.Timeout = 120000;
		}


		#region Certificado

		/// <summary>
		/// Returns the configured or picked subject name; it becomes non-empty once the picker has
		/// selected a certificate.
		/// </summary>
		public static string Certificado
		{
			get
			{
				return fCertificado;
			}
		}

		/// <summary>
		/// Loads the certificate on first access and caches it. A null result is not cached, so
		/// each later access searches again and, while fCertificado is still empty, shows the
		/// picker again.
		/// </summary>
		public static X509Certificate2 CurrentCertificado
		{
			get
			{
				if (fCurrentCertificado == null)
				{
					fCurrentCertificado = BuscaNome(fCertificado);
				}
				return fCurrentCertificado;
			}
		}

		/// <summary>
		/// Collects certificates with a private key whose NotAfter has not passed, from the current
		/// user's personal store, or from the machine's when the user's yields none. An empty name
		/// opens a single-selection picker; otherwise the subject distinguished name must match.
		/// Any exception yields null.
		/// </summary>
		private static X509Certificate2 BuscaNome(String nome)
		{
			var _x509Certificate2 = new X509Certificate2();
			try
			{
				X509Certificate2Collection collection = new X509Certificate2Collection();

				X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
				// OpenExistingOnly makes Open throw when the store does not exist, which the outer
				// catch turns into null; IncludeArchived also lists archived certificates.
				store.Open(OpenFlags.MaxAllowed | OpenFlags.OpenExistingOnly | OpenFlags.IncludeArchived);
				foreach (X509Certificate2 _x509Certificate in store.Certificates)
				{
					if (_x509Certificate.HasPrivateKey)
					{
						// NotAfter.Ticks > 0 skips an unset expiry; only the end of validity is
						// compared with the local clock.
						if (_x509Certificate.NotAfter.Ticks > 0 && _x509Certificate.NotAfter >= DateTime.Now)
						{
							collection.Add(_x509Certificate);
						}
					}
				}
				store.Close();

				if (collection.Count == 0)
				{
					store = new X509Store("MY", StoreLocation.LocalMachine);
					store.Open(OpenFlags.MaxAllowed | OpenFlags.OpenExistingOnly | OpenFlags.IncludeArchived);
					foreach (X509Certificate2 _x509Certificate in store.Certificates)
					{
						if (_x509Certificate.HasPrivateKey)
						{
							if (_x509Certificate.NotAfter.Ticks > 0 && _x509Certificate.NotAfter >= DateTime.Now) 
							{
								collection.Add(_x509Certificate);
							}
						}
					}
					store.Close();
				}

				if (string.IsNullOrEmpty(nome))
				{
					X509Certificate2Collection coll = null;
					var down = FormStatus.GetVisibleHandle();
					// The picker is owned by the visible window only when its handle is positive
					// and UsarParentForm is set.
					if (down.ToInt32() > 0 && UsarParentForm)
					{
						coll = X509Certificate2UI.SelectFromCollection(collection,
							"Certificado(s) Digital(is) disponível(is)",
							"Selecione o Certificado Digital para uso no aplicativo",
							X509SelectionFlag.SingleSelection,
							down);
					}
					else 
					{
						coll = X509Certificate2UI.SelectFromCollection(collection,
							"Certificado(s) Digital(is) disponível(is)",
							"Selecione o Certificado Digital para uso no aplicativo",
							X509SelectionFlag.SingleSelection);
					}
					// A cancelled picker returns an empty collection and the result is null; a
					// choice stores its subject name in fCertificado, so later lookups find it by
					// name without asking.
					if (coll.Count == 0)
					{
						_x509Certificate2 = null;
					}
					else
					{
						_x509Certificate2 = coll[0];
						NFSeService.fCertificado = _x509Certificate2.SubjectName.Name;
					}
				}
				else 
				{
					// validOnly false returns matches without chain validation; with several
					// matches the first one is used.
					X509Certificate2Collection coll = collection.Find(X509FindType.FindBySubjectDistinguishedName, nome, false);
					if (coll.Count == 0)
					{
						_x509Certificate2 = null;
					}
					else
					{
						_x509Certificate2 = coll[0];
					}
				}
				return _x509Certificate2;
			}
			catch
			{
				return null;
			}
		}

		#endregion

		/// <summary>
		/// Starts as success and is replaced only by InicializarCertificado when no certificate
		/// loads; nothing in this class sets it back to success.
		/// </summary>
		private InfoResult fInicializaResult = new InfoResult
		{
			Sucesso = true,
			Codigo = "OK",
			Mensagem = "Inicialização realizada com sucesso!"
		};

		/// <summary>
		/// Attaches the shared certificate to the query proxy only; the generation and cancellation
		/// proxies receive it in their own calls.
		/// </summary>
		public InfoResult InicializarCertificado()
		{
			if (CurrentCertificado != null)
			{
				ServiceObjectConsulta.ClientCertificates.Add(CurrentCertificado);
			}
			else
			{
				fInicializaResult = new InfoResult
				{
					Sucesso = false,
					Codigo = "ERRO-CERTIFICADO",
					Mensagem = "Nenhum certificado informado!"
				};
			}
			return fInicializaResult;
		}

		public InfoResult InicializaResult
		{
			get
			{
				return fInicializaResult;
			}
		}


		/// <summary>
		/// Serializes obj with a default namespace: the national one when Program.AMBIENTENACIONAL
		/// is set, the plain nfse.xsd one otherwise, unless nameSpacePadrao is given. The bytes are
		/// decoded with the encoding that wrote them, so the declared encoding and the text agree.
		/// </summary>
		public static string GetXML(object obj, string nameSpacePadrao = "", Encoding encoding = null)
		{
			if (Program.AMBIENTENACIONAL)
			{
				if (String.IsNullOrEmpty(nameSpacePadrao))
					nameSpacePadrao = "http://www.sped.fazenda.gov.br/nfse";
			}
			else 
			{
				if (String.IsNullOrEmpty(nameSpacePadrao))
					nameSpacePadrao = "http://www.abrasf.org.br/nfse.xsd";
			}

			// UTF-8 without a byte order mark, so the returned string does not begin with an
			// invisible BOM character.
			if (encoding == null)
				encoding = new UTF8Encoding(false);

			MemoryStream stream = new MemoryStream();

			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			// Passing this namespace set makes the serializer write only the default namespace
			// declaration instead of its usual xsi and xsd declarations.
			ns.Add("", nameSpacePadrao);

			XmlSerializer serializer = new XmlSerializer(obj.GetType());
			var textWriter = new XmlTextWriter(stream, encoding);
			serializer.Serialize(textWriter, obj, ns);
			stream = (MemoryStream)textWriter.BaseStream;
			return encoding.GetString(stream.ToArray());
		}


		#region Implementacao

		#region ConsultarLoteRpsEnvio

		/// <summary>
		/// Query overloads for the XML4314902 types follow the Thema pattern, but call the
		/// capitalised ConsultarLoteRps operation and make no namespace swap of their own.
		/// </summary>
		public ItemResult<Garlavel.XML4314902.ConsultarLoteRpsResposta> ExecutaServico(Garlavel.XML4314902.ConsultarLoteRpsEnvio DADOS, out string xml)
		{
			var result = new ItemResult<Garlavel.XML4314902.ConsultarLoteRpsResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);

			var consulta = new ItemResult<string>();
			try
			{
				consulta = ConsultarLoteRps(xml);
			}
			catch (Exception e)
			{
				consulta.Codigo = "ERRO-WS";
				consulta.Mensagem = e.Message;
			}
			if (consulta.Sucesso)
			{
				xml = consulta.Dados;
				result.Dados = NFSeService.GetObject<Garlavel.XML4314902.ConsultarLoteRpsResposta>(consulta.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else
				{
					result.Sucesso = true;
				}
			}
			else
			{
				xml = null;
				result.From(consulta);
			}
			return result;
		}

		#endregion


		#region ConsultarSituacaoLoteRpsEnvio

		/// <summary>
		/// Situation query for the XML4314902 types; success depends only on parsing, and the
		/// reply's contents are not inspected.
		/// </summary>
		public ItemResult<Garlavel.XML4314902.ConsultarSituacaoLoteRpsResposta> ExecutaServico(Garlavel.XML4314902.ConsultarSituacaoLoteRpsEnvio DADOS, out string xml)
		{
			var result = new ItemResult<Garlavel.XML4314902.ConsultarSituacaoLoteRpsResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);

			var consulta = new ItemResult<string>();
			try
			{
				consulta = ConsultarSituacaoLoteRps(xml);
			}
			catch (Exception e)
			{
				consulta.Codigo = "ERRO-WS";
				consulta.Mensagem = e.Message;
			}
			if (consulta.Sucesso)
			{
				xml = consulta.Dados;
				result.Dados = NFSeService.GetObject<Garlavel.XML4314902.ConsultarSituacaoLoteRpsResposta>(consulta.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else
				{
					result.Sucesso = true;
				}
			}
			else
			{
				xml = null;
				result.From(consulta);
			}
			return result;
		}

		#endregion


		#region GerarNfseEnvio

		/// <summary>
		/// Issues an NFS-e through the GerarNfse operation on the generation proxy, judges the
		/// reply by its Item type as the Thema RPS query does, and logs request and reply on
		/// failure.
		/// </summary>
		public ItemResult<Garlavel.XML4314902.GerarNfseResposta> ExecutaServico(Garlavel.XML4314902.GerarNfseEnvio DADOS, out string xml)
		{
			var result = new ItemResult<Garlavel.XML4314902.GerarNfseResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);

			var fXML = xml;

			var fXMLEnvio = (string)null;

			var consulta = new ItemResult<string>();
			try
			{
				consulta = GerarNfse(xml);
			}
			catch (Exception e)
			{
				consulta.Codigo = "ERRO-WS";
				consulta.Mensagem = e.Message;
			}
			if (consulta.Sucesso)
			{
				fXMLEnvio = xml = consulta.Dados;
				result.Dados = NFSeService.GetObject<Garlavel.XML4314902.GerarNfseResposta>(consulta.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else if (result.Dados.Item is Garlavel.XML4314902.ListaMensagemRetorno)
				{
					var listaMensagemRetorno = result.Dados.Item as Garlavel.XML4314902.ListaMensagemRetorno;

					var mensagemRetorno = listaMensagemRetorno.MensagemRetorno[0];

					result.Codigo = mensagemRetorno.Codigo;
					result.Mensagem = mensagemRetorno.Mensagem;
					result.Sucesso = false;
				}
				else if (result.Dados.Item is Garlavel.XML4314902.ListaMensagemRetornoLote)
				{
					var listaMensagemRetorno = result.Dados.Item as Garlavel.XML4314902.ListaMensagemRetornoLote;

					var mensagemRetorno = listaMensagemRetorno.MensagemRetorno[0];

					result.Codigo = mensagemRetorno.Codigo;
					result.Mensagem = mensagemRetorno.Mensagem;
					result.Sucesso = true;
				}
				else if (result.Dados.Item is Garlavel.XML4314902.GerarNfseRespostaListaNfse)
				{
					result.Sucesso = true;
				}
			}
			else
			{
				xml = null;
				result.From(consulta);
			}

			if (!result.Sucesso)
			{
				try
				{
					if (fXML != null)
					{
						var _xmlPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(DbSql.ArquivoPadrao), "LOGs");

						// Names come from the first RPS number, e.g. GerarNfseEnvio_15.xml and
						// GerarNfseResposta_15.xml for RPS 15.
						_xmlPath = System.IO.Path.Combine(_xmlPath, "GerarNfseEnvio_" + DADOS.LoteRps.ListaRps[0].InfRps.IdentificacaoRps.Numero + ".xml");

						System.IO.File.WriteAllText(_xmlPath, fXML);

						if (!string.IsNullOrEmpty(fXMLEnvio))
						{
							_xmlPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(DbSql.ArquivoPadrao), "LOGs");

							_xmlPath = System.IO.Path.Combine(_xmlPath, "GerarNfseResposta_" + DADOS.LoteRps.ListaRps[0].InfRps.IdentificacaoRps.Numero + ".xml");

							System.IO.File.WriteAllText(_xmlPath, fXMLEnvio);
						}
					}
				}
				catch (Exception)
				{
				}
			}

			return result;
		}

		#endregion


		#region EnviarLoteRpsEnvio

		/// <summary>
		/// Lot submission for the XML4314902 types goes through RecepcionarLoteRps, which uses the
		/// query proxy.
		/// </summary>
		public ItemResult<Garlavel.XML4314902.EnviarLoteRpsResposta> ExecutaServico(Garlavel.XML4314902.EnviarLoteRpsEnvio DADOS, out string xml)
		{
			var result = new ItemResult<Garlavel.XML4314902.EnviarLoteRpsResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);

			var envio = new ItemResult<string>();
			try
			{
				envio = RecepcionarLoteRps(xml);
			}
			catch (Exception e)
			{
				envio.Codigo = "ERRO-WS";
				envio.Mensagem = e.Message;
			}
			if (envio.Sucesso)
			{
				xml = envio.Dados;
				result.Dados = NFSeService.GetObject<Garlavel.XML4314902.EnviarLoteRpsResposta>(envio.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else if (result.Dados.ItemsElementName.Contains(ItemsChoiceType3.ListaMensagemRetorno)) { 
					// The message list must be the first element of Items; the cast fails
					// otherwise.
					var listaMensagemRetorno = (Garlavel.XML4314902.ListaMensagemRetorno)result.Dados.Items[0];

					var mensagemRetorno = listaMensagemRetorno.MensagemRetorno[0];
					result.Codigo = mensagemRetorno.Codigo;
					result.Mensagem = mensagemRetorno.Mensagem;
					result.Sucesso = false;
				}
				else
				{
					result.Sucesso = true;
				}
			}
			else
			{
				xml = null;
				result.From(envio);
			}
			return result;
		}

		#endregion


		#region CancelarNfseEnvio

		/// <summary>
		/// Cancellation for the XML4314902 types through the generation proxy's CancelarNfse
		/// operation: a RetCancelamento means success, a message list means failure with the first
		/// message, and any other Item is failure without a message.
		/// </summary>
		public ItemResult<Garlavel.XML4314902.CancelarNfseResposta> ExecutaServico(Garlavel.XML4314902.CancelarNfseEnvio DADOS, out string xml)
		{
			var result = new ItemResult<Garlavel.XML4314902.CancelarNfseResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);

			var consulta = new ItemResult<string>();
			try
			{
				consulta = CancelarNfse(xml);
			}
			catch (Exception e)
			{
				consulta.Codigo = "ERRO-WS";
				consulta.Mensagem = e.Message;
			}
			if (consulta.Sucesso)
			{
				xml = consulta.Dados;
				result.Dados = NFSeService.GetObject<Garlavel.XML4314902.CancelarNfseResposta>(consulta.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else if (result.Dados.Item is Garlavel.XML4314902.RetCancelamento)
				{
					result.Sucesso = true;
				}
				else if (result.Dados.Item is Garlavel.XML4314902.ListaMensagemRetorno)
				{
					var mensagemRetorno = ((Garlavel.XML4314902.ListaMensagemRetorno)result.Dados.Item).MensagemRetorno[0];

					result.Codigo = mensagemRetorno.Codigo;
					result.Mensagem = mensagemRetorno.Mensagem;
					result.Sucesso = false;
				}
				else
				{
					result.Sucesso = false;
				}
			}
			else
			{
				xml = null;
				result.From(consulta);
			}
			return result;
		}


		/// <summary>
		/// Fake cancellation with one NfseCancelamento entry, code "2" and today's date in the id,
		/// built without any network call.
		/// </summary>
		public ItemResult<Garlavel.XML4314902.CancelarNfseResposta> ExecutaServicoTestes(Garlavel.XML4314902.CancelarNfseEnvio DADOS, out string xml)
		{
			var result = new ItemResult<Garlavel.XML4314902.CancelarNfseResposta>
			{
				Sucesso = true
			};
			result.Dados = new Garlavel.XML4314902.CancelarNfseResposta();
			var RetCancelamento = new Garlavel.XML4314902.RetCancelamento();
			result.Dados.Item = RetCancelamento;
			RetCancelamento.NfseCancelamento = new Garlavel.XML4314902.tcCancelamentoNfse[] { new Garlavel.XML4314902.tcCancelamentoNfse() };
			RetCancelamento.NfseCancelamento[0].Confirmacao = new Garlavel.XML4314902.tcConfirmacaoCancelamento();
			RetCancelamento.NfseCancelamento[0].Confirmacao.DataHora = DateTime.Now;
			RetCancelamento.NfseCancelamento[0].Confirmacao.Id = string.Format("pedidoCancelamento_{0}_{1}", 1, DateTime.Today.ToString("yyyyMMdd"));
			RetCancelamento.NfseCancelamento[0].Confirmacao.Pedido = new Garlavel.XML4314902.tcPedidoCancelamento();
			RetCancelamento.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento = new Garlavel.XML4314902.tcInfPedidoCancelamento();
			RetCancelamento.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento = "2";
			RetCancelamento.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse = DADOS.Pedido.InfPedidoCancelamento.IdentificacaoNfse;

			xml = GetXML(result.Dados);

			return result;
		}

		#endregion


		#region EnviarLoteRpsEnvio

		/// <summary>
		/// Unlike the Thema version, this fake reply carries only a protocol, made the same way
		/// with the seeded Random.
		/// </summary>
		public ItemResult<Garlavel.XML4314902.EnviarLoteRpsResposta> ExecutaServicoTestes(Garlavel.XML4314902.EnviarLoteRpsEnvio DADOS, out string xml)
		{
			xml = null;

			var result = new ItemResult<Garlavel.XML4314902.EnviarLoteRpsResposta>
			{
				Dados = new Garlavel.XML4314902.EnviarLoteRpsResposta(),
				Sucesso = true
			};

			result.Dados.ItemsElementName = new ItemsChoiceType3[] { ItemsChoiceType3.Protocolo };
			result.Dados.Items = new object[] { "AQ0022382G2014P" + new Random(566).Next(8999, 9999).ToString("000000000") };
			

			return result;
		}

		#endregion


		#region GerarNfseEnvio

		/// <summary>
		/// Same local fake NFS-e as the Thema overload, built with the XML4314902 types.
		/// </summary>
		public ItemResult<Garlavel.XML4314902.GerarNfseResposta> ExecutaServicoTestes(Garlavel.XML4314902.GerarNfseEnvio DADOS, int link, out string xml)
		{
			xml = null;

			var result = new ItemResult<Garlavel.XML4314902.GerarNfseResposta>
			{
				Dados = new Garlavel.XML4314902.GerarNfseResposta(),
				Sucesso = true
			};

			result.Dados.DataRecebimento = DateTime.Now;
			result.Dados.DataRecebimentoSpecified = true;

			var tcNfse = new Garlavel.XML4314902.tcNfse();
			tcNfse.versao = "1.00";

			var numero = link.ToString("00000000000");
			numero = numero.Substring(numero.Length - 7, 7).PadLeft(11, '0');

			tcNfse.InfNfse = new Garlavel.XML4314902.tcInfNfse();
			tcNfse.InfNfse.CodigoVerificacao = "h" + new Random().Next(0, 9999).ToString("0000") + "h";
			tcNfse.InfNfse.Numero = (DateTime.Today.Year).ToString() + numero;
			tcNfse.InfNfse.Competencia = DADOS.LoteRps.ListaRps[0].InfRps.DataEmissao;
			tcNfse.InfNfse.DataEmissao = DateTime.Now;

			tcNfse.InfNfse.ConstrucaoCivil = DADOS.LoteRps.ListaRps[0].InfRps.ConstrucaoCivil;
			tcNfse.InfNfse.IdentificacaoRps = DADOS.LoteRps.ListaRps[0].InfRps.IdentificacaoRps;
			tcNfse.InfNfse.IncentivadorCultural = DADOS.LoteRps.ListaRps[0].InfRps.IncentivadorCultural;
			if (DADOS.LoteRps.ListaRps[0].InfRps.IntermediarioServico != null)
			{
				tcNfse.InfNfse.IntermediarioServico = new Garlavel.XML4314902.tcIdentificacaoIntermediario
				{
					CpfCnpj = DADOS.LoteRps.ListaRps[0].InfRps.IntermediarioServico.IdentificacaoIntermediario.CpfCnpj,
					InscricaoMunicipal = DADOS.LoteRps.ListaRps[0].InfRps.IntermediarioServico.IdentificacaoIntermediario.InscricaoMunicipal,
				};
			}
			tcNfse.InfNfse.NaturezaOperacao = DADOS.LoteRps.ListaRps[0].InfRps.NaturezaOperacao;
			tcNfse.InfNfse.OptanteSimplesNacional = DADOS.LoteRps.ListaRps[0].InfRps.OptanteSimplesNacional;
			tcNfse.InfNfse.OrgaoGerador = new Garlavel.XML4314902.tcIdentificacaoOrgaoGerador
			{
				CodigoMunicipio = CodigoIBGE,
				Uf = "RS",
			};

			tcNfse.InfNfse.OutrasInformacoes = "NFS-e gerada localmente para teste. NÃO TEM VALOR JURÍDICO NEM FISCAL.";

			tcNfse.InfNfse.PrestadorServico = new Garlavel.XML4314902.tcDadosPrestador
			{
				Endereco = new Garlavel.XML4314902.tcEndereco
				{
					Bairro = Program.Lic.Bairro,
					Cep = Int32.Parse(Program.Lic.CEP.Replace("-", "")),
					CepSpecified = true,
					CodigoMunicipio = CodigoIBGE,
					CodigoMunicipioSpecified = true,
					Endereco = Program.Lic.Endereco,
					Uf = Program.Lic.UF,
				},
				NomeFantasia = Program.Lic.Nome,
				RazaoSocial = Program.Lic.Nome,
				Contato = new Garlavel.XML4314902.tcContato
				{
					Telefone = DADOS.LoteRps.ListaRps[0].InfRps.Prestador.Telefone,
					Email = DADOS.LoteRps.ListaRps[0].InfRps.Prestador.Email,
				},
				IdentificacaoPrestador = DADOS.LoteRps.ListaRps[0].InfRps.Prestador,
			};
			tcNfse.InfNfse.RegimeEspecialTributacao = DADOS.LoteRps.ListaRps[0].InfRps.RegimeEspecialTributacao;
			tcNfse.InfNfse.RegimeEspecialTributacaoSpecified = DADOS.LoteRps.ListaRps[0].InfRps.RegimeEspecialTributacaoSpecified;
			tcNfse.InfNfse.Servico = DADOS.LoteRps.ListaRps[0].InfRps.Servico;
			tcNfse.InfNfse.TomadorServico = DADOS.LoteRps.ListaRps[0].InfRps.Tomador;
			tcNfse.InfNfse.ValorCreditoSpecified = false;

			result.Dados.Item = new Garlavel.XML4314902.GerarNfseRespostaListaNfse
			{
				CompNfse = new Garlavel.XML4314902.tcCompNfse[] { new Garlavel.XML4314902.tcCompNfse { Nfse = tcNfse } },
			};

			xml = GetXML(new Garlavel.XML4314902.tcCompNfse { Nfse = tcNfse });

			return result;
		}

		#endregion





		#region Assinatura

		/// <summary>
		/// Signs only the serialized Pedido through AssinaturaDigital, whose return value 0 is read
		/// as success, then parses the signed text as tcPedidoCancelamento and copies its Signature
		/// into the request.
		/// </summary>
		public InfoResult Assinar(Garlavel.XML4314902.CancelarNfseEnvio envio)
		{
			var result = new InfoResult();
			result.Sucesso = true;

			AssinaturaDigital assinatura = new AssinaturaDigital();

			if (CurrentCertificado == null)
			{
				result.Codigo = "ERRO-CERTIFICADO";
				if (string.IsNullOrEmpty(NFSeService.fCertificado))
				{
					result.Mensagem = "Nenhum certificado informado!";
				}
				else
				{
					result.Mensagem = string.Format("Erro ao carregar o certificado [{0}]", NFSeService.fCertificado);
				}
				result.Sucesso = false;
			}
			else
			{
				var xml = GetXML(envio.Pedido);

				if (assinatura.Assinar(xml, "InfPedidoCancelamento", CurrentCertificado) == 0)
				{
					xml = assinatura.XMLStringAssinado;
					var t = GetObject<Garlavel.XML4314902.tcPedidoCancelamento>(xml);
					envio.Pedido.Signature = t.Signature;
				}
				else
				{
					result.Codigo = "ERRO-ASSINA-RPS";
					result.Mensagem = assinatura.mensagemResultado;
					result.Sucesso = false;
				}
			}

			return result;
		}
		/// <summary>
		/// Two-stage signing: first InfRps of the first RPS only, whose Signature is copied into
		/// the object; then the whole request is serialized again and LoteRps is signed. Other RPS
		/// in the list are not signed here.
		/// </summary>
		public InfoResult Assinar(Garlavel.XML4314902.GerarNfseEnvio envio)
		{
			var result = new InfoResult();
			result.Sucesso = true;

			AssinaturaDigital assinatura = new AssinaturaDigital();

			if (CurrentCertificado == null)
			{
				result.Codigo = "ERRO-CERTIFICADO";
				if (string.IsNullOrEmpty(NFSeService.fCertificado))
				{
					result.Mensagem = "Nenhum certificado informado!";
				}
				else
				{
					result.Mensagem = string.Format("Erro ao carregar o certificado [{0}]", NFSeService.fCertificado);
				}
				result.Sucesso = false;
			}
			else
			{
				var xml = GetXML(envio.LoteRps.ListaRps[0]);

				if (assinatura.Assinar(xml, "InfRps", CurrentCertificado) == 0)
				{
					xml = assinatura.XMLStringAssinado;
					var t = GetObject<Garlavel.XML4314902.tcRps>(xml);

					envio.LoteRps.ListaRps[0].Signature = t.Signature;
					// Serializing again after copying the RPS signature is what puts that
					// signature inside the lot text the second signature covers.
					xml = GetXML(envio);

					if (assinatura.Assinar(xml, "LoteRps", CurrentCertificado) == 0)
					{
						xml = assinatura.XMLStringAssinado;
						var u = GetObject<Garlavel.XML4314902.GerarNfseEnvio>(xml);
						envio.Signature = u.Signature;
					}
					else
					{
						result.Codigo = "ERRO-ASSINA-LOTE";
						result.Mensagem = "Erro ao assinar o LOTE!";
						result.Sucesso = false;
					}
				}
				else
				{
					result.Codigo = "ERRO-ASSINA-RPS";
					result.Mensagem = assinatura.mensagemResultado;
					result.Sucesso = false;
				}
			}

			return result;
		}
		/// <summary>
		/// Same two-stage signing as the GerarNfseEnvio overload, applied to lot submission.
		/// </summary>
		public InfoResult Assinar(Garlavel.XML4314902.EnviarLoteRpsEnvio envio)
		{
			var result = new InfoResult();
			result.Sucesso = true;

			AssinaturaDigital assinatura = new AssinaturaDigital();

			if (CurrentCertificado == null)
			{
				result.Codigo = "ERRO-CERTIFICADO";
				if (string.IsNullOrEmpty(NFSeService.fCertificado))
				{
					result.Mensagem = "Nenhum certificado informado!";
				}
				else
				{
					result.Mensagem = string.Format("Erro ao carregar o certificado [{0}]", NFSeService.fCertificado);
				}
				result.Sucesso = false;
			}
			else
			{
				var xml = GetXML(envio.LoteRps.ListaRps[0]);

				if (assinatura.Assinar(xml, "InfRps", CurrentCertificado) == 0)
				{
					xml = assinatura.XMLStringAssinado;
					var t = GetObject<Garlavel.XML4314902.tcRps>(xml);

					envio.LoteRps.ListaRps[0].Signature = t.Signature;
					xml = GetXML(envio);

					if (assinatura.Assinar(xml, "LoteRps", CurrentCertificado) == 0)
					{
						xml = assinatura.XMLStringAssinado;
						var u = GetObject<Garlavel.XML4314902.EnviarLoteRpsEnvio>(xml);
						envio.Signature = u.Signature;
					}
					else
					{
						result.Codigo = "ERRO-ASSINA-LOTE";
						result.Mensagem = "Erro ao assinar o LOTE!";
						result.Sucesso = false;
					}
				}
				else
				{
					result.Codigo = "ERRO-ASSINA-RPS";
					result.Mensagem = assinatura.mensagemResultado;
					result.Sucesso = false;
				}
			}

			return result;
		}

		#endregion





		#region Portaria 30

		/// <summary>
		/// Builds the cabecalho XML passed as the first argument of two-parameter operations:
		/// version 2.02 for 4313201 and 1.00 for every other code.
		/// </summary>
		private string GetNfseCabecMsg(string nameSpace = null)
		{
			if (CodigoIBGE == 4314902)
			{
				return NFSeService.GetXML(new Garlavel.XML4314902.cabecalho
				{
					versao = "1.00",
					versaoDados = "1.00",
				});
			}
			else if (CodigoIBGE == 4313201)
			{
				return NFSeService.GetXML(new Garlavel.XML4314902.cabecalho
				{
					versao = "2.02",
					versaoDados = "2.02",
				});
			}

			return NFSeService.GetXML(new Garlavel.XML4314902.cabecalho
			{
				versao = "1.00",
				versaoDados = "1.00",
			});
		}

		#endregion

		#region MetodosPortaria30

		/// <summary>
		/// Lot query for the XML4313201 types: the request goes to the ConsultarSituacaoLoteRps
		/// operation, and the reply is parsed as ConsultarLoteRpsResposta.
		/// </summary>
		public ItemResult<Garlavel.XML4313201.ConsultarLoteRpsResposta> ExecutaServico(Garlavel.XML4313201.ConsultarLoteRpsEnvio DADOS, out string xml)
		{
			var result = new ItemResult<Garlavel.XML4313201.ConsultarLoteRpsResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);


			var consulta = new ItemResult<string>();
			try
			{
				consulta = ConsultarSituacaoLoteRps(xml);
			}
			catch (Exception e)
			{
				consulta.Codigo = "ERRO-WS";
				consulta.Mensagem = e.Message;
			}
			if (consulta.Sucesso)
			{
				xml = consulta.Dados;
				result.Dados = NFSeService.GetObject<Garlavel.XML4313201.ConsultarLoteRpsResposta>(consulta.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else
				{
					result.Sucesso = true;
				}
			}
			else
			{
				xml = null;
				result.From(consulta);
			}
			return result;
		}


		/// <summary>
		/// Uses the capitalised ConsultarNfsePorRps name, distinct from the lower-case Thema one.
		/// The synchronous lot submission below also calls it to recover an NFS-e.
		/// </summary>
		public ItemResult<Garlavel.XML4313201.ConsultarNfseRpsResposta> ExecutaServico(Garlavel.XML4313201.ConsultarNfseRpsEnvio DADOS, out string xml)
		{
			var result = new ItemResult<Garlavel.XML4313201.ConsultarNfseRpsResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);


			var consulta = new ItemResult<string>();
			try
			{
				consulta = RemoteInvokeConsulta(xml, "ConsultarNfsePorRps");
			}
			catch (Exception e)
			{
				consulta.Codigo = "ERRO-WS";
				consulta.Mensagem = e.Message;
			}
			if (consulta.Sucesso)
			{
				xml = consulta.Dados;
				result.Dados = NFSeService.GetObject<Garlavel.XML4313201.ConsultarNfseRpsResposta>(consulta.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else
				{
					result.Sucesso = true;
				}
			}
			else
			{
				xml = null;
				result.From(consulta);
			}
			return result;
		}


		/// <summary>
		/// Synchronous lot submission for the XML4313201 types through EnviarLoteRpsSincrono. Some
		/// error codes trigger a follow-up query by RPS, other errors are joined into one message,
		/// and any failure logs request and reply named after the lot number.
		/// </summary>
		public ItemResult<Garlavel.XML4313201.EnviarLoteRpsSincronoResposta> ExecutaServico(Garlavel.XML4313201.EnviarLoteRpsEnvio DADOS, out string xml)
		{
			var result = new ItemResult<Garlavel.XML4313201.EnviarLoteRpsSincronoResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);

			var xmlOriginal = xml;

			var xmlResposta = (string)null;

			var envio = new ItemResult<string>();
			try
			{
				envio = RemoteInvokeGeracao(xml, "EnviarLoteRpsSincrono");
			}
			catch (Exception e)
			{
				envio.Codigo = "ERRO-WS";
				envio.Mensagem = e.Message;
			}
			if (envio.Sucesso)
			{
				xmlResposta = xml = envio.Dados;
				result.Dados = NFSeService.GetObject<Garlavel.XML4313201.EnviarLoteRpsSincronoResposta>(envio.Dados);

				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else
				{
					if (result.Dados != null)
					{
						if (result.Dados.Item is Garlavel.XML4313201.ListaMensagemRetorno)
						{
							var listaMensagemRetorno = result.Dados.Item as Garlavel.XML4313201.ListaMensagemRetorno;

							// A message with code E10 or E233 leads to a query by the first RPS's
							// identification instead of a plain failure.
							var m1 = listaMensagemRetorno.MensagemRetorno.Where(f => f.Codigo == "E10" || f.Codigo == "E233").FirstOrDefault();

							if (m1 != null)
							{
								var cnsNfseRps = new Garlavel.XML4313201.ConsultarNfseRpsEnvio();
								cnsNfseRps.Prestador = new Garlavel.XML4313201.tcIdentificacaoPrestador();
								cnsNfseRps.Prestador.CpfCnpj = DADOS.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj;
								cnsNfseRps.Prestador.InscricaoMunicipal = DADOS.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;
								cnsNfseRps.IdentificacaoRps = DADOS.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps;

								// The follow-up query overwrites xml, so on this path the caller
								// receives the query's reply text, or null if the query failed,
								// rather than the submission reply.
								var cnsNfseRespRps = ExecutaServico(cnsNfseRps, out xml);
								if (cnsNfseRespRps.Dados != null && cnsNfseRespRps.Dados.Item is Garlavel.XML4313201.EnviarLoteRpsSincronoRespostaListaNfse)
								{
									result.Sucesso = true;
								}
								else if (cnsNfseRespRps.Dados != null && cnsNfseRespRps.Dados.Item is Garlavel.XML4313201.tcCompNfse)
								{
									// A single composed NFS-e from the query is wrapped into a
									// one-element ListaNfse, so callers see the same shape as a
									// direct success.
									result.Dados.Item = new Garlavel.XML4313201.EnviarLoteRpsSincronoRespostaListaNfse
									{
										CompNfse = new Garlavel.XML4313201.tcCompNfse[] { cnsNfseRespRps.Dados.Item as Garlavel.XML4313201.tcCompNfse }
									};
									result.Sucesso = true;
								}
								else
								{
									// When the query returns neither shape, only its Mensagem is
									// copied and the call fails.
									result.Mensagem = cnsNfseRespRps.Mensagem;
									result.Sucesso = false;
								}
							}
							else
							{
								// Every message is listed, not just the first. Each entry already
								// starts with \n and the join adds Environment.NewLine, so a
								// header Erros: is followed by entries such as (X1) text Correção:
								// hint, separated by blank lines.
								var erros = new List<string> { "Erros:" };
								foreach (var e in listaMensagemRetorno.MensagemRetorno)
								{
									erros.Add(string.Format("\n({0}) {1} Correção: {2}", e.Codigo, e.Mensagem, e.Correcao));
								}
								result.Mensagem = string.Join(Environment.NewLine, erros.ToArray());
								result.Sucesso = false;
							}
						}
						else if (result.Dados.Item is Garlavel.XML4313201.ListaMensagemRetornoLote)
						{
							var listaMensagemRetorno = result.Dados.Item as Garlavel.XML4313201.ListaMensagemRetornoLote;

							var mensagemRetorno = listaMensagemRetorno.MensagemRetorno[0];

							result.Codigo = mensagemRetorno.Codigo;
							result.Mensagem = mensagemRetorno.Mensagem;
							result.Sucesso = true;
						}
						else if (result.Dados.Item is Garlavel.XML4313201.EnviarLoteRpsSincronoRespostaListaNfse)
						{
							result.Sucesso = true;
						}
					}
				}
			}
			else
			{
				xml = null;
				result.From(envio);
			}

			if (!result.Sucesso)
			{
				try
				{
					if (xmlOriginal != null)
					{
						var xmlPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(DbSql.ArquivoPadrao), "LOGs");
						// e.g. EnviarLoteRpsEnvio_7.xml and EnviarLoteRpsSincronoResposta_7.xml
						// for lot 7.
						xmlPath = System.IO.Path.Combine(xmlPath, "EnviarLoteRpsEnvio_" + DADOS.LoteRps.NumeroLote + ".xml");
						System.IO.File.WriteAllText(xmlPath, xmlOriginal);

						if (!string.IsNullOrEmpty(xmlResposta))
						{
							xmlPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(DbSql.ArquivoPadrao), "LOGs");
							xmlPath = System.IO.Path.Combine(xmlPath, "EnviarLoteRpsSincronoResposta_" + DADOS.LoteRps.NumeroLote + ".xml");
							System.IO.File.WriteAllText(xmlPath, xmlResposta);
						}
					}
				}
				catch (Exception)
				{
				}
			}

			return result;
		}


		/// <summary>
		/// NFS-e issue for the XML4313201 types; same Item-type rules as the XML4314902 version,
		/// but without failure logging.
		/// </summary>
		public ItemResult<Garlavel.XML4313201.GerarNfseResposta> ExecutaServico(Garlavel.XML4313201.GerarNfseEnvio DADOS, out string xml)
		{
			var result = new ItemResult<Garlavel.XML4313201.GerarNfseResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);

			var consulta = new ItemResult<string>();
			try
			{
				consulta = GerarNfse(xml);
			}
			catch (Exception e)
			{
				consulta.Codigo = "ERRO-WS";
				consulta.Mensagem = e.Message;
			}
			if (consulta.Sucesso)
			{
				xml = consulta.Dados;
				result.Dados = NFSeService.GetObject<Garlavel.XML4313201.GerarNfseResposta>(consulta.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else if (result.Dados.Item is Garlavel.XML4313201.ListaMensagemRetorno)
				{
					var listaMensagemRetorno = result.Dados.Item as Garlavel.XML4313201.ListaMensagemRetorno;

					var mensagemRetorno = listaMensagemRetorno.MensagemRetorno[0];

					result.Codigo = mensagemRetorno.Codigo;
					result.Mensagem = mensagemRetorno.Mensagem;
					result.Sucesso = false;
				}
				else if (result.Dados.Item is Garlavel.XML4313201.ListaMensagemRetornoLote)
				{
					var listaMensagemRetorno = result.Dados.Item as Garlavel.XML4313201.ListaMensagemRetornoLote;

					var mensagemRetorno = listaMensagemRetorno.MensagemRetorno[0];

					result.Codigo = mensagemRetorno.Codigo;
					result.Mensagem = mensagemRetorno.Mensagem;
					result.Sucesso = true;
				}
				else if (result.Dados.Item is Garlavel.XML4313201.GerarNfseRespostaListaNfse)
				{
					result.Sucesso = true;
				}
			}
			else
			{
				xml = null;
				result.From(consulta);
			}
			return result;
		}


		/// <summary>
		/// Cancellation for the XML4313201 types; success needs a tcRetCancelamento Item.
		/// </summary>
		public ItemResult<Garlavel.XML4313201.CancelarNfseResposta> ExecutaServico(Garlavel.XML4313201.CancelarNfseEnvio DADOS, out string xml)
		{
			var result = new ItemResult<Garlavel.XML4313201.CancelarNfseResposta>();
			result.Sucesso = false;

			xml = GetXML(DADOS);

			var consulta = new ItemResult<string>();
			try
			{
				consulta = CancelarNfse(xml);
			}
			catch (Exception e)
			{
				consulta.Codigo = "ERRO-WS";
				consulta.Mensagem = e.Message;
			}
			if (consulta.Sucesso)
			{
				xml = consulta.Dados;
				result.Dados = NFSeService.GetObject<Garlavel.XML4313201.CancelarNfseResposta>(consulta.Dados);
				if (result.Dados == null)
				{
					result.Codigo = "ERRO-WS";
					result.Mensagem = "Erro na comunicação com o WS.";
					result.Sucesso = false;
				}
				else if (result.Dados.Item is Garlavel.XML4313201.tcRetCancelamento)
				{
					result.Sucesso = true;
				}
				else if (result.Dados.Item is Garlavel.XML4313201.ListaMensagemRetorno)
				{
					var mensagemRetorno = ((Garlavel.XML4313201.ListaMensagemRetorno)result.Dados.Item).MensagemRetorno[0];

					result.Codigo = mensagemRetorno.Codigo;
					result.Mensagem = mensagemRetorno.Mensagem;
					result.Sucesso = false;
				}
				else
				{
					result.Sucesso = false;
				}
			}
			else
			{
				xml = null;
				result.From(consulta);
			}
			return result;
		}


		/// <summary>
		/// Fake cancellation in which NfseCancelamento is a single object and CodigoCancelamento an
		/// integer.
		/// </summary>
		public ItemResult<Garlavel.XML4313201.CancelarNfseResposta> ExecutaServicoTestes(Garlavel.XML4313201.CancelarNfseEnvio DADOS, out string xml)
		{
			var result = new ItemResult<Garlavel.XML4313201.CancelarNfseResposta>
			{
				Sucesso = true
			};
			result.Dados = new Garlavel.XML4313201.CancelarNfseResposta();
			var RetCancelamento = new Garlavel.XML4313201.tcRetCancelamento();
			result.Dados.Item = RetCancelamento;
			RetCancelamento.NfseCancelamento = new Garlavel.XML4313201.tcCancelamentoNfse();
			RetCancelamento.NfseCancelamento.Confirmacao = new Garlavel.XML4313201.tcConfirmacaoCancelamento();
			RetCancelamento.NfseCancelamento.Confirmacao.DataHora = DateTime.Now;
			RetCancelamento.NfseCancelamento.Confirmacao.Id = string.Format("pedidoCancelamento_{0}_{1}", 1, DateTime.Today.ToString("yyyyMMdd"));
			RetCancelamento.NfseCancelamento.Confirmacao.Pedido = new Garlavel.XML4313201.tcPedidoCancelamento();
			RetCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento = new Garlavel.XML4313201.tcInfPedidoCancelamento();
			RetCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2;
			RetCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse = DADOS.Pedido.InfPedidoCancelamento.IdentificacaoNfse;

			xml = GetXML(result.Dados);

			return result;
		}


		/// <summary>
		/// Fake synchronous reply with lot number, protocol and one NFS-e built from the first RPS
		/// declaration; xml stays null, unlike the fake cancellation.
		/// </summary>
		public ItemResult<Garlavel.XML4313201.EnviarLoteRpsSincronoResposta> ExecutaServicoTestes(Garlavel.XML4313201.EnviarLoteRpsEnvio DADOS, out string xml)
		{
			xml = null;

			var result = new ItemResult<Garlavel.XML4313201.EnviarLoteRpsSincronoResposta>
			{
				Dados = new Garlavel.XML4313201.EnviarLoteRpsSincronoResposta(),
				Sucesso = true
			};

			result.Dados.DataRecebimento = DateTime.Now;
			result.Dados.DataRecebimentoSpecified = true;
			result.Dados.NumeroLote = DADOS.LoteRps.NumeroLote;
			result.Dados.Protocolo = "AQ0022382G2014P" + new Random(566).Next(8999, 9999).ToString("000000000");

			var item = new Garlavel.XML4313201.EnviarLoteRpsSincronoRespostaListaNfse();

			result.Dados.Item = item;

			var compNfse = new Garlavel.XML4313201.tcCompNfse();

			compNfse.Nfse = new Garlavel.XML4313201.tcNfse();

			compNfse.Nfse.InfNfse = new Garlavel.XML4313201.tcInfNfse();
			compNfse.Nfse.InfNfse.CodigoVerificacao = "Htesh24h";
			compNfse.Nfse.InfNfse.DataEmissao = DateTime.Now;
			compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico = new Garlavel.XML4313201.tcDeclaracaoPrestacaoServico();
			compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = DADOS.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
			compNfse.Nfse.InfNfse.ValoresNfse = new Garlavel.XML4313201.tcValoresNfse();
			compNfse.Nfse.InfNfse.ValoresNfse.Aliquota = DADOS.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota;
			compNfse.Nfse.InfNfse.ValoresNfse.AliquotaSpecified = DADOS.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified;
			// Base and net value both take ValorServicos, so the fake note shows no deductions or
			// withholdings.
			compNfse.Nfse.InfNfse.ValoresNfse.BaseCalculo = DADOS.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos;
			compNfse.Nfse.InfNfse.ValoresNfse.BaseCalculoSpecified = true;
			compNfse.Nfse.InfNfse.ValoresNfse.ValorIss = DADOS.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss;
			compNfse.Nfse.InfNfse.ValoresNfse.ValorIssSpecified = DADOS.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified;
			compNfse.Nfse.InfNfse.ValoresNfse.ValorLiquidoNfse = DADOS.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos;
			compNfse.Nfse.InfNfse.PrestadorServico = new Garlavel.XML4313201.tcDadosPrestador();
			compNfse.Nfse.InfNfse.PrestadorServico.IdentificacaoPrestador = DADOS.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador;
			// Numero is the four-digit current year followed by the lot number padded to 11
			// digits, so lot 15 gives the year then 00000000015. NumeroLote must convert to Int32,
			// or Convert throws.
			compNfse.Nfse.InfNfse.Numero = String.Format("{0:yyyy}{1:00000000000}", DateTime.Now, Convert.ToInt32(DADOS.LoteRps.NumeroLote));

			item.CompNfse = new Garlavel.XML4313201.tcCompNfse[] { compNfse };

			return result;
		}

		#endregion

		#endregion



		#region Assinatura

		/// <summary>
		/// Signs only the serialized Pedido and copies the resulting Signature into the request, as
		/// the XML4314902 version does.
		/// </summary>
		public InfoResult Assinar(Garlavel.XML4313201.CancelarNfseEnvio envio)
		{
			var result = new InfoResult();
			result.Sucesso = true;

			AssinaturaDigital assinatura = new AssinaturaDigital();

			if (CurrentCertificado == null)
			{
				result.Codigo = "ERRO-CERTIFICADO";
				if (string.IsNullOrEmpty(NFSeService.fCertificado))
				{
					result.Mensagem = "Nenhum certificado informado!";
				}
				else
				{
					result.Mensagem = string.Format("Erro ao carregar o certificado [{0}]", NFSeService.fCertificado);
				}
				result.Sucesso = false;
			}
			else
			{
				var xml = GetXML(envio.Pedido);

				if (assinatura.Assinar(xml, "InfPedidoCancelamento", CurrentCertificado) == 0)
				{
					xml = assinatura.XMLStringAssinado;
					var t = GetObject<Garlavel.XML4313201.tcPedidoCancelamento>(xml);
					envio.Pedido.Signature = t.Signature;
				}
				else
				{
					result.Codigo = "ERRO-ASSINA-RPS";
					result.Mensagem = assinatura.mensagemResultado;
					result.Sucesso = false;
				}
			}

			return result;
		}

		/// <summary>
		/// Signs envio.Rps alone on InfDeclaracaoPrestacaoServico; this request gets no lot
		/// signature.
		/// </summary>
		public InfoResult Assinar(Garlavel.XML4313201.GerarNfseEnvio envio)
		{
			var result = new InfoResult();
			result.Sucesso = true;

			AssinaturaDigital assinatura = new AssinaturaDigital();

			if (CurrentCertificado == null)
			{
				result.Codigo = "ERRO-CERTIFICADO";
				if (string.IsNullOrEmpty(NFSeService.fCertificado))
				{
					result.Mensagem = "Nenhum certificado informado!";
				}
				else
				{
					result.Mensagem = string.Format("Erro ao carregar o certificado [{0}]", NFSeService.fCertificado);
				}
				result.Sucesso = false;
			}
			else
			{
				var xml = GetXML(envio.Rps);

				if (assinatura.Assinar(xml, "InfDeclaracaoPrestacaoServico", CurrentCertificado) == 0)
				{
					xml = assinatura.XMLStringAssinado;
					var t = GetObject<Garlavel.XML4313201.tcDeclaracaoPrestacaoServico>(xml);

					envio.Rps.Signature = t.Signature;
				}
				else
				{
					result.Codigo = "ERRO-ASSINA-RPS";
					result.Mensagem = assinatura.mensagemResultado;
					result.Sucesso = false;
				}
			}

			return result;
		}

		/// <summary>
		/// Two-stage signing: the first RPS declaration, then the serialized request on LoteRps, so
		/// the lot signature covers the RPS one.
		/// </summary>
		public InfoResult Assinar(Garlavel.XML4313201.EnviarLoteRpsEnvio envio)
		{
			var result = new InfoResult();
			result.Sucesso = true;

			AssinaturaDigital assinatura = new AssinaturaDigital();

			if (CurrentCertificado == null)
			{
				result.Codigo = "ERRO-CERTIFICADO";
				if (string.IsNullOrEmpty(NFSeService.fCertificado))
				{
					result.Mensagem = "Nenhum certificado informado!";
				}
				else
				{
					result.Mensagem = string.Format("Erro ao carregar o certificado [{0}]", NFSeService.fCertificado);
				}
				result.Sucesso = false;
			}
			else
			{
				var xml = GetXML(envio.LoteRps.ListaRps[0]);

				if (assinatura.Assinar(xml, "InfDeclaracaoPrestacaoServico", CurrentCertificado) == 0)
				{
					xml = assinatura.XMLStringAssinado;
					var t = GetObject<Garlavel.XML4313201.tcDeclaracaoPrestacaoServico>(xml);

					envio.LoteRps.ListaRps[0].Signature = t.Signature;
					xml = GetXML(envio);

					if (assinatura.Assinar(xml, "LoteRps", CurrentCertificado) == 0)
					{
						xml = assinatura.XMLStringAssinado;
						var u = GetObject<Garlavel.XML4313201.EnviarLoteRpsEnvio>(xml);
						envio.Signature = u.Signature;
					}
					else
					{
						result.Codigo = "ERRO-ASSINA-LOTE";
						result.Mensagem = "Erro ao assinar o LOTE!";
						result.Sucesso = false;
					}
				}
				else
				{
					result.Codigo = "ERRO-ASSINA-RPS";
					result.Mensagem = assinatura.mensagemResultado;
					result.Sucesso = false;
				}
			}

			return result;
		}

		#endregion



		/// <summary>
		/// Disposes both proxies when present; the static certificate cache is left for other
		/// instances.
		/// </summary>
		public void Dispose()
		{
			if (ServiceObjectConsulta != null)
			{
				ServiceObjectConsulta.Dispose();
			}
			if (ServiceObjectGeracao != null)
			{
				ServiceObjectGeracao.Dispose();
			}
		}
	}
}
