/*
 * Abstract base for receipt printers, holding the printer name, port, column count and a model
 * number that subclasses can read. The static Imprimir method casts an integer model code to a
 * Modelos case and builds the matching subclass. For the Bematech variants it also sets Modelo,
 * and it returns whatever that subclass's ImprimirLinhas reports for the given lines. An
 * unrecognized code builds nothing and yields a failed InfoResult instead.
 */
using System;
using System.Collections.Generic;


namespace Garlavel
{
	public abstract class ImpCupom
	{
        String fImpressora, fPorta;
        int fColunas, fModelo;

        /// <summary>
        /// Modelo is not a constructor parameter; it stays 0 unless it is set afterward, as
        /// Imprimir does through object initializers.
        /// </summary>
        public ImpCupom(String impressora, String porta, int colunas)
		{
            fImpressora = impressora;
            fColunas = colunas;
            fPorta = porta;
		}

        public String Impressora { get { return fImpressora; } }
        public int Colunas { get { return fColunas; } }
        public int Modelo { get { return fModelo; } set { fModelo = value; } }
        public String Porta { get { return fPorta; } set { fPorta = value; } }

        /// <summary>
        /// Implemented by each printer subclass; its result becomes the return value of Imprimir.
        /// </summary>
        protected abstract InfoResult ImprimirLinhas(List<String> linhas);

        /// <summary>
        /// Casts the integer to a char and returns it as a one-character string, so Chr(65) gives
        /// "A".
        /// </summary>
        protected String Chr(int value)
        {
            return ((char)value).ToString();
        }

        /// <summary>
        /// The numeric values are the codes callers pass to Imprimir, so renumbering them changes
        /// which printer a given code selects.
        /// </summary>
        private enum Modelos
        {
            Outros = 0,
            Bematech_MP4000_com_dll = 1,
            Daruma_DR700 = 2,
            Epson = 3,
            Epson_com_dll = 4,            
            Bematech_MP2500_com_dll = 5,
            Bematech_MP4200_com_dll = 6,
            Daruma_com_dll = 7,
            Elgin = 8,
            Bematech_sem_dll = 9,
            Elgin_i9 = 10,
            Project = 11,
            Star_TSP100 = 12
        }

        public static InfoResult Imprimir(int modelo, string impressora, string porta, int colunas, List<string> linhas)
        {            
            InfoResult infoRetorno = new InfoResult() { Sucesso = true };
            ImpCupom objCupom = null;
            switch ((Modelos)modelo)
            {
                case Modelos.Outros:
                    objCupom = new ImpCupomOutros(impressora, porta, colunas);
                    break;
                // The Modelo set in these cases is a separate number from the case code: code 5
                // (MP2500) gets Modelo 8, code 1 (MP4000) gets 5, and codes 6 and 9 both get 7.
                case Modelos.Bematech_MP2500_com_dll:
                    objCupom = new ImpCupomBematech(impressora, porta, colunas) { Modelo = 8 };
                    break;
                case Modelos.Bematech_MP4000_com_dll:
                    objCupom = new ImpCupomBematech(impressora, porta, colunas) { Modelo = 5 };
                    break;
                case Modelos.Bematech_MP4200_com_dll:
                    objCupom = new ImpCupomBematech(impressora, porta, colunas) { Modelo = 7 };
                    break;
                case Modelos.Bematech_sem_dll:
                    objCupom = new ImpCupomBematechSemDll(impressora, porta, colunas) { Modelo = 7 };
                    break;
                case Modelos.Daruma_DR700:
                    objCupom = new ImpCupomDarumaDR700(impressora, porta, colunas);
                    break;
                case Modelos.Daruma_com_dll:
                    objCupom = new ImpCupomDarumaComDll(impressora, porta, colunas);
                    break;
                case Modelos.Epson:
                    objCupom = new ImpCupomEpson(impressora, porta, colunas);
                    break;
                case Modelos.Epson_com_dll:
                    objCupom = new ImpCupomEpsonComDll(impressora, porta, colunas);
                    break;
                // Codes 8 and 10 both build the same ImpCupomElginI9 class.
                case Modelos.Elgin:
                    objCupom = new ImpCupomElginI9(impressora, porta, colunas);
                    break;
                case Modelos.Elgin_i9:
                    objCupom = new ImpCupomElginI9(impressora, porta, colunas);
                    break;
                case Modelos.Star_TSP100:
                    objCupom = new ImpCupomStarTSP100(impressora, porta, colunas);
                    break;
                case Modelos.Project:
                    objCupom = new ImpCupomProject(impressora, porta, colunas);
                    break;
                // Any code outside the enum, such as 13 or -1, lands here. Because objCupom stays
                // null, the failure message carrying the code is returned unchanged.
                default:
                    infoRetorno = new InfoResult() { Sucesso = false, Mensagem = string.Format("Sem suporta para impressão utilizando o modelo [Cód.: {0}].", modelo) };
                    break;
            }
            if (objCupom != null)
            {
                infoRetorno = objCupom.ImprimirLinhas(linhas);
            }
            return infoRetorno;
        }
    }
}
