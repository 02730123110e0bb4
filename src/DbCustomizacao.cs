/*
 * Reads and writes employee permission flags, employee login lists, a master password, an interest
 * rate and numbered remittance sequences. Each method opens its own DbSql inside a using block and
 * builds its SQL text with string.Format or concatenation. The login path runs through Encriptado
 * in two ways: Logar uses it for TABELA_FUN lookups, and ValidarMestre uses it to compare against
 * the password read by DevolverMestre. The three Remessa methods share one column naming rule, so
 * CriaCampoSequencia must add a column before SalvarSequencia and PegarSequencia use it.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Garlavel
{
    /// <summary>
    /// Holds no fields; all data lives in the database, so any fresh instance behaves the same.
    /// </summary>
    public class DbCustomizacao
    {
        /// <summary>
        /// Busca as permissões para o funcionario informado.
        /// Se não existir o registro, será retornado o valor padrão. 
        /// </summary>
        public bool PermissoesV6(int codigo, int idFuncionario, bool escrita = false, bool defaultValue = false)
        {
            // The id -1 returns enabled without touching TABELA_HABILITA, so no row is ever
            // created for it.
            if (idFuncionario == -1)
            {
                return true;
            }

            // Stays false in write mode: when escrita is true the method returns false whatever
            // value was stored.
            bool habilitado = false;
            using (DbSql conn = new DbSql())
            {
                string comando = string.Format("SELECT HABILITADO FROM TABELA_HABILITA WHERE CODIGO = {0} AND FUNCIONARIO = {1}", codigo, idFuncionario);
                object valor = conn.ExecuteScalar(comando);

                //se não existir o registro será criado com o valor padrão informado.
                if (valor == null || valor == DBNull.Value)
                {
                    // A missing row is created on first read, so later calls for the same code and
                    // employee find it; valor is then set to defaultValue so the read branch casts
                    // a real bool instead of null.
                    comando = string.Format("INSERT INTO TABELA_HABILITA (CODIGO, FUNCIONARIO, HABILITADO) VALUES ({0}, {1}, {2})", codigo, idFuncionario, conn.Con_Boolean(defaultValue));
                    conn.ExecuteNonQuery(comando);
                    valor = defaultValue;
                }

                //se não for somente leitura, a alteração será efetuada no banco de dados
                if (escrita)
                {
                    // Write mode stores defaultValue, not the value read; e.g. PermissoesV6(5, 7,
                    // true, true) leaves HABILITADO enabled for code 5 and employee 7 and returns
                    // false.
                    comando = String.Format("UPDATE TABELA_HABILITA SET HABILITADO = {0} WHERE CODIGO = {1} AND FUNCIONARIO = {2}", conn.Con_Boolean(defaultValue), codigo, idFuncionario);
                    conn.ExecuteNonQuery(comando);
                }
                else
                {
                    // Unboxing cast: the scalar must come back as a boxed bool, otherwise
                    // InvalidCastException is thrown.
                    habilitado = (bool)valor;
                }
            }

            return habilitado;
        }

        /// <summary>
        /// Preenche, salva novas permissões.
        /// </summary>
        public void PermissoesV6(List<PermissaoInfo> permissoes)
        {
            // Each entry is upserted: a SELECT decides between INSERT and UPDATE, so when the list
            // holds the same pair twice the first entry inserts and the later one overwrites it.
            // An empty list writes nothing.
            using (DbSql conn = new DbSql())
            {
                // Opened explicitly around the loop; if a command throws, CloseConnection is
                // skipped and only the using block's Dispose runs.
                conn.OpenConnection();

                foreach (PermissaoInfo permissao in permissoes)
                {
                    string comando = string.Format("SELECT HABILITADO FROM TABELA_HABILITA WHERE CODIGO = {0} AND FUNCIONARIO = {1}", permissao.Codigo, permissao.IdFuncionario);
                    object valor = conn.ExecuteScalar(comando);

                    //se não existir o registro será criado 
                    if (valor == null || valor == DBNull.Value)
                    {
                        comando = string.Format("INSERT INTO TABELA_HABILITA (CODIGO, FUNCIONARIO, HABILITADO) VALUES ({0}, {1}, {2})", permissao.Codigo, permissao.IdFuncionario, conn.Con_Boolean(permissao.Value));
                        conn.ExecuteNonQuery(comando);
                    }
                    else
                    {
                        comando = String.Format("UPDATE TABELA_HABILITA SET HABILITADO = {0} WHERE CODIGO = {1} AND FUNCIONARIO = {2}", conn.Con_Boolean(permissao.Value), permissao.Codigo, permissao.IdFuncionario);
                        conn.ExecuteNonQuery(comando);
                    }
                }

                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Preenche DataTable de funcionarios administrativos ou gerentes para login pelos CMD.
        /// </summary>
        public DataTable FillFuncionariosLogin()
        {
            // Zero means no employee filter, so every administrative or manager employee is
            // returned, ordered by name.
            return FillFuncionariosLogin(0);
        }

        /// <summary>
        /// Preenche DataTable de funcionarios administrativos ou gerentes para login pelos CMD filtrando pelo codigo informado.
        /// </summary>
        public DataTable FillFuncionariosLogin(int idFuncionaraio = 0)
        {
            DataTable table = null;
            using (DbSql conn = new DbSql())
            {
                // The repeated {0} puts the same Con_Boolean(true) literal into both role tests;
                // SenhaCompleta is the stored password with its auxiliary part appended.
                string comando = string.Format("SELECT Codigo, Nome, Senha, Senha_Auxiliar, Senha + Senha_Auxiliar AS SenhaCompleta " +
                                 "FROM Tabela_Fun WHERE (Administrativo = {0} OR Gerente = {0})", conn.Con_Boolean(true));

                // Only positive codes filter; 0 or a negative value returns the full list.
                if (idFuncionaraio > 0)
                {
                    comando += string.Format(" AND Codigo = {0}", idFuncionaraio);
                }
                // ORDER BY is appended last so it comes after the optional Codigo condition.
                comando += " ORDER BY Nome";

                table = conn.Fill(comando);
            }
            return table;
        }

        #region SENHAS MESTRE

        /// <summary>
        /// Getorna senha do dia.
        /// </summary>
        public string GetSenhaDia()
        {
            // Days since a fixed base date; Today has no time part, so TotalDays is whole and
            // prints without decimals, e.g. 45000.0 days gives "45000". The password therefore
            // changes once per day.
            TimeSpan span = DateTime.Today.Subtract(new DateTime(1899, 12, 30));
            return span.TotalDays.ToString();
        }

        /// <summary>
        /// Verifica senha informada confere com a senha mestre.
        /// Encripta a senha informada e compara com a senha do banco (encriptada). 
        /// </summary>
        public bool ValidarMestre(string senha)
        {
            // The day password is accepted only when the SenhaDia app setting is exactly "SIM";
            // otherwise the text is encrypted and compared with the stored master password.
            bool confere = false;
            //Senha dia, só onde a configuração SenhaDia = SIM a permite
            if (senha == GetSenhaDia() && System.Configuration.ConfigurationManager.AppSettings["SenhaDia"] == "SIM")
            {
                confere = true;
            }
            else
            {
                senha = Encriptado(senha, true);
                // ToUpper on both sides makes the comparison ignore letter case.
                confere = DevolverMestre().ToUpper() == senha.ToUpper();
            }
            return confere;
        }

        /// <summary>
        /// Devolve a senha mestre criptografada.
        /// </summary>
        public string DevolverMestre()
        {
            object valor = null;

            using (DbSql conn = new DbSql())
            {
                // Reads the first column of the first row of Tabela_Config; a missing row or NULL
                // becomes an empty string.
                valor = conn.ExecuteScalar("SELECT Senha FROM Tabela_Config");
                if (valor == null || valor == DBNull.Value)
                {
                    valor = String.Empty;
                }
            }

            return valor.ToString();
        }

        /// <summary>
        /// Encriptografa, ou Decifra o parâmetro texto enviado.
        /// </summary>
        public string Encriptado(string texto, bool encripta)
        {
            // Encrypting upper-cases first and decrypting keeps case, so decrypting an encrypted
            // text returns the original upper-cased.
            char[] chars = (encripta ? texto.ToUpper().ToCharArray() : texto.ToCharArray());
            for (int x = 0; x < chars.Length; x++)
            {
                // Index 0, 2, 4 and so on shift by 3, the others by 17; the shift is added when
                // encrypting and subtracted when decrypting. Example: "ab" becomes "AB", then
                // 'A'+3 = 'D' and 'B'+17 = 'S', giving "DS"; decrypting "DS" gives "AB".
                if ((x + 1) % 2 > 0)
                {
                    // Convert.ToChar throws OverflowException when the shifted code leaves the 0
                    // to 65535 range, e.g. when decrypting a character whose code is below 3.
                    chars[x] = Convert.ToChar(Convert.ToInt32(chars[x]) + (3 * (encripta ? 1 : -1)));
                }
                else
                {
                    chars[x] = Convert.ToChar(Convert.ToInt32(chars[x]) + (17 * (encripta ? 1 : -1)));
                }
            }
            return new string(chars);
        }

        #endregion

        #region ADO.V6

        /// <summary>
        /// Retorna valor da taxa de juro.
        /// </summary>
        public decimal GetJuros()
        {
            object valor = null;

            using (DbSql conn = new DbSql())
            {
                valor = conn.ExecuteScalar("SELECT TaxaJuros FROM Tabela_Config");
            }

            // A missing row or a NULL rate returns 0 instead of throwing.
            if (valor != null && valor != DBNull.Value)
            {
                return Convert.ToDecimal(valor);
            }
            return 0;
        }


        public void CriaCampoSequencia(string numero)
        {
            // The column name comes from numero, e.g. "3" gives Remessa3; SalvarSequencia and
            // PegarSequencia build the same name.
            string Campo = "Remessa" + numero;

            using (DbSql conn = new DbSql())
            {
                conn.UpdateDatabaseAdicionaCampo<int>("Tabela_NF", Campo);
            }
        }

        public void SalvarSequencia(string numero, string sequencia)
        {
            long valor;
            // Non-numeric text such as "" or "12a" returns without writing or reporting anything;
            // "000123" is stored as 123.
            if (!long.TryParse(sequencia, out valor))
            {
                return;
            }

            string Campo = "Remessa" + numero;
            // There is no WHERE clause, so the value is written to every row of Tabela_NF.
            string comando = "UPDATE Tabela_NF SET " + Campo + " = " + valor;
            using (DbSql conn = new DbSql())
            {
                conn.ExecuteNonQuery(comando);
            }
        }

        public string PegarSequencia(string numero)
        {
            // This default is used when the column is NULL or the table has no row.
            int remessa = 1;
            string Campo = "Remessa" + numero;
            string comando = "SELECT " + Campo + " FROM Tabela_NF";
            object pega = null;
            using (DbSql conn = new DbSql())
            {
                pega = conn.ExecuteScalar(comando);
            }

            if (pega != null && pega != DBNull.Value)
            {
                // Unboxing cast: the scalar must be a boxed Int32, matching the int column added
                // by CriaCampoSequencia.
                remessa = (int)pega;
            }

            // The result is zero-padded to six digits: 1 gives "000001" and 42 gives "000042";
            // values above 999999 keep all their digits.
            return remessa.ToString("000000");
        }

        public bool Logar(FuncionarioInfo usuario)
        {
            // The typed password goes through the same routine as the stored passwords, so the
            // comparison happens on encrypted text.
            string encriptado = Encriptado(usuario.Senha, true);
            bool sucesso = false;

            using (DbSql conn = new DbSql())
            {
                // At most two passes. A second pass happens only when the first found no row and
                // the encrypted text ended with '-', which is then removed.
                for (int i = 1; i <= 2 && !sucesso; i++)
                {

                    // The password must match alone or with its auxiliary part appended. At least
                    // one of four role flags must be set, and the store must be any (Loja = -1) or
                    // the one in Tabela_Config. Single quotes are doubled so the text stays inside
                    // the SQL literal.
                    string comando = String.Format(@"SELECT Codigo, Nome, Gerente, Vendedor, Senha FROM TABELA_FUN 
WHERE (Senha = '{0}' OR (Senha + Senha_Auxiliar) = '{0}') 
AND (Gerente = {1} OR Vendedor = {1} OR Operador = {1} OR Administrativo = {1}) AND (Loja = -1 OR Loja IN(SELECT Minha_UN FROM Tabela_Config))"
                                                                   , encriptado.Replace("'", "''"), conn.Con_Boolean(true));
                    // A positive Codigo restricts the match to that employee; otherwise any
                    // employee with that password matches.
                    if (usuario.Codigo > 0)
                    {
                        comando += " AND Codigo = " + usuario.Codigo;
                    }

                    using (DataTable user = conn.Fill(comando))
                    {
                        if (user.Rows.Count > 0)
                        {
                            // Only the first row is read; both branches break on the first
                            // iteration.
                            foreach (DataRow item in user.Rows)
                            {
                                sucesso = true;
                                usuario.SenhaOk = false;
                                usuario.Nome = user.Rows[0]["Nome"].ToString();
                                usuario.Gerencia = user.Rows[0].Field<bool?>("Gerente").GetValueOrDefault();
                                usuario.Vendedor = user.Rows[0].Field<bool?>("Vendedor").GetValueOrDefault();
                                // Menos records whether the match came on the first pass, with the
                                // untrimmed encrypted text.
                                usuario.Menos = (i == 1 ? true : false);

                                if (!usuario.Menos)
                                {
                                    // On the second pass, Flag is true when the trimmed encrypted
                                    // text differs in length from the stored Senha, e.g. a
                                    // 6-character text matched against a 4-character Senha through
                                    // Senha plus Senha_Auxiliar.
                                    usuario.Flag = (encriptado.Length != user.Rows[0]["Senha"].ToString().Length);
                                    break;
                                }
                                else
                                {
                                    usuario.Flag = false;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // With no row, the method retries once without a trailing '-';
                            // otherwise it stops.
                            if (encriptado.EndsWith("-"))
                            {
                                encriptado = encriptado.Substring(0, encriptado.Length - 1);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // SenhaOk is reset inside the loop and set only here, so it always ends equal to the
            // return value.
            usuario.SenhaOk = sucesso;
            return sucesso;
        }

        public bool UpdateTitulosCadernoTransmitido(string duplicata, string banco)
        {
            int linhasAfetadas = 0;
            using (DbSql conn = new DbSql())
            {
                // Values pass through the Con_ helpers to get the database's literal syntax; Tipo
                // is always set to 1 and the transmission time comes from Con_Now.
                string comando = string.Format("UPDATE Tabela_Caderno SET Transmitido = {0}, Data_Transmissao = {1}, Banco = {2}, Tipo = 1 WHERE Duplicata = {3}"
                                                                , new object[] { conn.Con_Boolean(true), conn.Con_Now(), conn.Con_Texto(banco), conn.Con_Texto(duplicata)});
                linhasAfetadas = conn.ExecuteNonQuery(comando);
            }
            // Returns true when at least one title with that Duplicata was updated, so an unknown
            // duplicata gives false.
            return linhasAfetadas > 0;
        }

        #endregion
    }

    /// <summary>
    /// Input item for the list overload of PermissoesV6: a permission code, an employee id and the
    /// flag to store.
    /// </summary>
    public class PermissaoInfo
    {
        public int Codigo { get; set; }

        public int IdFuncionario { get; set; }

        public bool Value { get; set; }
    }
}
