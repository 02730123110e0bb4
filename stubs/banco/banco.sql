-- Stand-in: banco de demonstração do ERP Garlavel. Substitui o banco Access (.mdb) que o ERP
-- entrega ao programa no 1º parâmetro; aqui é um arquivo SQLite (GARLAVEL.MDB, criado por
-- criar.sh) aberto pelo provedor stubs/BancoAccess. Contém as tabelas e colunas que o código lê
-- ou grava (src/Db/DbNFSe.cs, src/DbCustomizacao.cs, src/Db/Tabela_Config.cs, src/Servicos),
-- com os nomes grafados como no código. Tipos com nomes do Access, que o Mono.Data.Sqlite mapeia:
-- INT (Long) -> Int32, DOUBLE -> Double, YESNO -> Boolean (0/1), DATETIME -> DateTime (texto
-- 'yyyy-MM-dd HH:mm:ss'), TEXT(n)/MEMO -> String. Valores em dinheiro são DOUBLE: o código os lê
-- com Convert.ToDecimal, e com afinidade REAL a '/' é divisão real, como no Access.
--
-- Unidades de negócio (Tabela_Unidade_Negocio) e notas (Tabela_Nota1.Link):
--
--   UN  Cidade / ambiente               IBGE     CNPJ da unidade e da licença  Links
--   1   Porto Alegre/RS                 4314902  11222333000181                101-105
--   2   Nova Petrópolis/RS              4313201  44555666000181                201-204
--   3   Esteio/RS                       4307708  77888999000181                301-303
--   4   Montenegro/RS                   4312401  12131415000183                401-403
--   5   Osório/RS (IPM)                 4313508  11111111000111                501-503
--   6   Bento Gonçalves/RS (IPM)        4302105  22222222000122                601-603
--   7   Rolante/RS (IPM)                4316006  33333333000133                701-703
--   8   nacional (em Porto Alegre/RS)   4314902  10764374000137                801-803
--
--   x01  cliente com CNPJ, não transmitida (StatusNFe 0)   (101, 301, 401, 801 com retenções;
--        201 com ISS retido (Rateio_Retencao) e INSS; 501 e 601 com itens de listas diferentes)
--   x02  cliente com CPF, não transmitida (StatusNFe 0 ou NULL); 202 tem DadosAdicionais
--        "descrição|outras informações" e o produto 170101, que está em ListaServicos.dll
--   x03  já autorizada (StatusNFe 4, Numero, ChaveNFe, ProtocoloNFe, DataTxNfe)
--   103  "CONSUMIDOR FINAL", não transmitida;  104 autorizada;  105 cancelada (StatusNFe 5)
--   204  "CONSUMIDOR FINAL", não transmitida (StatusNFe NULL): Nova Petrópolis não o aceita
--   304, 404  "CONSUMIDOR FINAL", não transmitidas (Esteio e Montenegro não as aceitam)
--
-- A cidade vem da licença (parâmetro 7: Cidade e CNPJ da linha da unidade acima; a licença do
-- ambiente nacional usa a cidade Porto Alegre, o CNPJ 10764374000137 e o parâmetro 8 "AN").
-- Os dados do prestador de cada nota vêm de Tabela_Nota1.Unidade_negocio, mas
-- ConsultaCodigoMunicipio, ConsultaInscricaoMunicipal (cancelamento), ConsultaEmissor_Email e a
-- baixa em Tabela_OS usam a unidade de Tabela_Config.Minha_UN. Minha_UN é 1 (Porto Alegre); para
-- rodar outra cidade, ponha ali a unidade dela (criar.sh DESTINO UNIDADE faz isso).
-- Datas: as notas não transmitidas têm Dia = hoje (data da criação do banco); as autorizadas e a
-- cancelada, Dia = 2 dias antes e DataTxNfe no mesmo dia às 10:15.

-- ============================== Estrutura ==============================

CREATE TABLE Tabela_Unidade_Negocio (
  Codigo INT PRIMARY KEY,
  CNPJ TEXT(18),
  InscricaoMunicipal TEXT(20),
  Telefones TEXT(50),
  Email TEXT(100),
  CNAE TEXT(10),
  Codigo_Cidade INT,
  Fantasia TEXT(100),
  Descricao TEXT(100),
  Razao_Social TEXT(100),
  IE TEXT(20)
);

CREATE TABLE Tabela_Cli (
  Codigo INT PRIMARY KEY,
  Nome TEXT(100),
  Fantasia TEXT(100),
  Endereco_Logradouro TEXT(100),
  Endereco_Numero TEXT(10),
  Endereco_Complemento TEXT(50),
  Bairro TEXT(50),
  Cidade TEXT(50),
  Codigo_Cidade INT,
  Cep TEXT(9),
  Uf TEXT(2),
  CNPJ TEXT(18),
  Cic TEXT(14),
  RG TEXT(20),
  IE TEXT(20),
  Telefone TEXT(30),
  Celular TEXT(30),
  Email TEXT(100),
  Email_NFE TEXT(255)
);

CREATE TABLE Tabela_Pro (
  Codigo TEXT(20) PRIMARY KEY,
  Descricao TEXT(255),
  Descricao_reduzida TEXT(50),
  Lista_Servico INT,
  Aliquota_ISS DOUBLE,
  Codigo_Tributacao_ISSQN TEXT(1)
);

CREATE TABLE Tabela_Status (
  Codigo INT,
  Descricao TEXT(255),
  Referencia TEXT(50),
  PRIMARY KEY (Referencia, Codigo)
);

CREATE TABLE Tabela_Notas (
  Codigo INT PRIMARY KEY,
  Natureza TEXT(100),
  Descricao TEXT(100)
);

CREATE TABLE Tabela_Nota1 (
  Link INT PRIMARY KEY,
  Numero INT,
  Serie TEXT(10),
  Dia DATETIME,
  DataTxNfe DATETIME,
  Cliente INT,
  Unidade_negocio INT,
  Tipo_Nota INT,
  Valor DOUBLE,
  Desconto DOUBLE,
  Valor_ISS DOUBLE,
  Valor_PIS DOUBLE,
  Valor_COFINS DOUBLE,
  IR DOUBLE,
  Retencao_PIS DOUBLE,
  Retencao_COFINS DOUBLE,
  Retencao_Previdencia DOUBLE,
  ProtocoloNFe TEXT(50),
  ChaveNFe TEXT(60),
  StatusNFe INT,
  Tipo_Impressao INT,
  DadosAdicionais TEXT(255),
  ErroNFe MEMO,
  Situacao YESNO,
  Data_Inclusao DATETIME,
  CFOP TEXT(5)
);

CREATE TABLE Tabela_Nota2 (
  Link INT,
  Codigo TEXT(20),
  Numero INT,
  Dia DATETIME,
  Valor DOUBLE,
  Base_ISS DOUBLE,
  Aliquota_ISS DOUBLE,
  Valor_ISS DOUBLE,
  Valor_PIS DOUBLE,
  Valor_COFINS DOUBLE,
  Rateio_Retencao DOUBLE,
  Numero_Serie TEXT(50)
);
CREATE INDEX Tabela_Nota2_Link ON Tabela_Nota2 (Link);

CREATE TABLE Tabela_Config (
  Minha_UN INT,
  Senha TEXT(20),
  TaxaJuros DOUBLE,
  Email_Host TEXT(100),
  Email_Port TEXT(5),
  Email_Autenticacao YESNO,
  Email_Usuario TEXT(100),
  Email_Senha TEXT(20),
  NFSe_Guilhotina YESNO,
  NFSe_Espacamento_Reduzido YESNO,
  SimplesNacional YESNO,
  EnvioEmail INT               -- Config.ModoEmails: 0 Direto, 1 Outlook, 2 OutlookExpress
);

CREATE TABLE Tabela_Fun (
  Codigo INT PRIMARY KEY,
  Nome TEXT(50),
  Senha TEXT(20),
  Senha_Auxiliar TEXT(20),
  Administrativo YESNO,
  Gerente YESNO,
  Vendedor YESNO,
  Operador YESNO,
  Loja INT,                    -- -1 = todas as unidades
  TemaGarlavel INT
);

CREATE TABLE TABELA_HABILITA (
  CODIGO INT,
  FUNCIONARIO INT,
  HABILITADO YESNO,
  PRIMARY KEY (CODIGO, FUNCIONARIO)
);

-- Uma linha; as colunas Remessa{N} o programa cria quando precisa.
CREATE TABLE Tabela_NF (
  NFSe INT
);

CREATE TABLE Tabela_Caderno (
  Link INT,
  Num_NF INT,
  Duplicata TEXT(20),
  Transmitido YESNO,
  Data_Transmissao DATETIME,
  Banco TEXT(50),
  Tipo INT
);

CREATE TABLE Tabela_Fluxo (
  Link INT,
  Numero INT
);

CREATE TABLE Tabela_OS (
  NumeroNF INT,
  Data_Nota DATETIME,
  Unidade_Negocio INT
);

-- ============================== Dados ==============================

INSERT INTO Tabela_Unidade_Negocio (Codigo, CNPJ, InscricaoMunicipal, Telefones, Email, CNAE, Codigo_Cidade, Fantasia, Descricao, Razao_Social, IE) VALUES
  (1, '11222333000181', '12345678', '(51) 3221-1000', 'nfse.portoalegre@exemplo.com.br', '6209100', 4314902, 'EXEMPLO SERVIÇOS POA', 'Matriz Porto Alegre', 'EXEMPLO SERVIÇOS TÉCNICOS LTDA', '0960001234'),
  (2, '44555666000181', '4567', '(54) 3281-2000', 'nfse.novapetropolis@exemplo.com.br', '7112000', 4313201, 'EXEMPLO ENGENHARIA SERRA', 'Filial Nova Petrópolis', 'EXEMPLO ENGENHARIA DA SERRA LTDA', '1200012345'),
  (3, '77888999000181', '23456', '(51) 3473-3000', 'nfse.esteio@exemplo.com.br', '3314710', 4307708, 'EXEMPLO MANUTENÇÃO ESTEIO', 'Filial Esteio', 'EXEMPLO MANUTENÇÃO INDUSTRIAL LTDA', '0570012345'),
  (4, '12131415000183', '34567', '(51) 3632-4000', 'nfse.montenegro@exemplo.com.br', '6203100', 4312401, 'EXEMPLO SISTEMAS MONTENEGRO', 'Filial Montenegro', 'EXEMPLO SISTEMAS DE GESTÃO LTDA', '1190012345'),
  (5, '11111111000111', '56789', '(51) 3663-5000', 'nfse.osorio@exemplo.com.br', '3314710', 4313508, 'EXEMPLO LITORAL', 'Filial Osório', 'EXEMPLO SERVIÇOS DO LITORAL LTDA', '1260012345'),
  (6, '22222222000122', '67890', '(54) 3452-6000', 'nfse.bento@exemplo.com.br', '3321000', 4302105, 'EXEMPLO MONTAGENS BENTO', 'Filial Bento Gonçalves', 'EXEMPLO MONTAGENS INDUSTRIAIS LTDA', '0100012345'),
  (7, '33333333000133', '78901', '(51) 3547-7000', 'nfse.rolante@exemplo.com.br', '3314710', 4316006, 'EXEMPLO ROLANTE', 'Filial Rolante', 'EXEMPLO MANUTENÇÃO ROLANTE LTDA', '1530012345'),
  (8, '10764374000137', '87654321', '(51) 3222-8000', 'nfse.nacional@exemplo.com.br', '6209100', 4314902, 'EXEMPLO NACIONAL', 'Unidade ambiente nacional', 'EXEMPLO TECNOLOGIA NACIONAL LTDA', '0960008765');

INSERT INTO Tabela_Cli (Codigo, Nome, Fantasia, Endereco_Logradouro, Endereco_Numero, Endereco_Complemento, Bairro, Cidade, Codigo_Cidade, Cep, Uf, CNPJ, Cic, RG, IE, Telefone, Celular, Email, Email_NFE) VALUES
  (1, 'CONSUMIDOR FINAL', NULL, NULL, NULL, NULL, NULL, 'PORTO ALEGRE', 4314902, NULL, 'RS', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (11, 'METALÚRGICA EXEMPLO LTDA', 'METALEX', 'Av. Assis Brasil', '1500', 'Sala 201', 'Passo da Areia', 'PORTO ALEGRE', 4314902, '91010000', 'RS', '20304050000170', NULL, NULL, '0961234567', '(51) 3344-1100', NULL, 'cliente11@exemplo.com.br', 'nfe.cliente11@exemplo.com.br'),
  (12, 'JOÃO DA SILVA', NULL, 'Rua dos Andradas', '800', 'Apto 301', 'Centro Histórico', 'PORTO ALEGRE', 4314902, '90020008', 'RS', NULL, '23456789173', NULL, NULL, NULL, '(51) 99876-5432', 'cliente12@exemplo.com.br', NULL),
  (21, 'HOTEL SERRA EXEMPLO LTDA', 'HOTEL SERRA', 'Av. 15 de Novembro', '2100', NULL, 'Centro', 'NOVA PETRÓPOLIS', 4313201, '95150000', 'RS', '30405060000155', NULL, 'IM 12345', '1201234567', '(54) 3281-1500', NULL, 'cliente21@exemplo.com.br', NULL),
  (22, 'MARIA OLIVEIRA', NULL, 'Rua Coberta', '45', NULL, 'Centro', 'NOVA PETRÓPOLIS', 4313201, '95150000', 'RS', NULL, '34567891228', NULL, NULL, NULL, '(54) 99911-2233', 'cliente22@exemplo.com.br', 'maria.nfe@exemplo.com.br'),
  (31, 'COMERCIAL ESTEIO EXEMPLO LTDA', 'COMERCIAL ESTEIO', 'Av. Presidente Vargas', '1200', NULL, 'Centro', 'ESTEIO', 4307708, '93260000', 'RS', '40506070000130', NULL, NULL, '0571234567', '(51) 3459-3100', NULL, 'cliente31@exemplo.com.br', NULL),
  (32, 'PEDRO SANTOS', NULL, 'Rua Maurício Cardoso', '300', 'Casa 2', 'Centro', 'ESTEIO', 4307708, '93260000', 'RS', NULL, '45678912364', NULL, NULL, '(51) 3473-9988', NULL, 'cliente32@exemplo.com.br', NULL),
  (41, 'AGROPECUÁRIA MONTENEGRO EXEMPLO LTDA', 'AGRO MONTENEGRO', 'Rua Ramiro Barcelos', '500', NULL, 'Centro', 'MONTENEGRO', 4312401, '92510000', 'RS', '50607080000116', NULL, NULL, '1191234567', '(51) 3632-1200', NULL, 'cliente41@exemplo.com.br', 'fiscal41@exemplo.com.br;contabil41@exemplo.com.br'),
  (42, 'ANA PEREIRA', NULL, 'Rua Olavo Bilac', '75', NULL, 'Centro', 'MONTENEGRO', 4312401, '92510000', 'RS', NULL, '56789123482', NULL, NULL, NULL, '(51) 99632-4455', 'cliente42@exemplo.com.br', NULL),
  (51, 'PESCADOS LITORAL EXEMPLO LTDA', 'PESCADOS LITORAL', 'Av. Jorge Dariva', '900', NULL, 'Centro', 'OSÓRIO', 4313508, '95520000', 'RS', '60708090000100', NULL, NULL, '1261234567', '(51) 3663-1300', NULL, 'cliente51@exemplo.com.br', NULL),
  (52, 'CARLOS SOUZA', NULL, 'Rua Machado de Assis', '120', NULL, 'Centro', 'OSÓRIO', 4313508, '95520000', 'RS', NULL, '67891234582', NULL, NULL, '(51) 3663-7788', NULL, 'cliente52@exemplo.com.br', NULL),
  (61, 'VINÍCOLA EXEMPLO LTDA', 'VINÍCOLA EXEMPLO', 'Rua Marechal Deodoro', '700', NULL, 'Centro', 'BENTO GONÇALVES', 4302105, '95700000', 'RS', '70809010000158', NULL, NULL, '0101234567', '(54) 3452-1400', NULL, 'cliente61@exemplo.com.br', 'nfe.cliente61@exemplo.com.br'),
  (62, 'LÚCIA FERREIRA', NULL, 'Rua Saldanha Marinho', '210', NULL, 'Centro', 'BENTO GONÇALVES', 4302105, '95700000', 'RS', NULL, '78912345664', NULL, NULL, NULL, '(54) 99452-6677', 'cliente62@exemplo.com.br', NULL),
  (71, 'CALÇADOS ROLANTE EXEMPLO LTDA', 'CALÇADOS ROLANTE', 'Av. Getúlio Vargas', '1000', NULL, 'Centro', 'ROLANTE', 4316006, '95690000', 'RS', '80901020000172', NULL, NULL, '1531234567', '(51) 3547-1500', NULL, 'cliente71@exemplo.com.br', NULL),
  (72, 'MARCOS LIMA', NULL, 'Rua Borges de Medeiros', '88', NULL, 'Centro', 'ROLANTE', 4316006, '95690000', 'RS', NULL, '89123456728', NULL, NULL, NULL, '(51) 99547-8899', 'cliente72@exemplo.com.br', NULL),
  (81, 'TRANSPORTES SERRA GAÚCHA EXEMPLO LTDA', 'TRANSSERRA', 'Rua Sinimbu', '1500', 'Sala 5', 'Centro', 'CAXIAS DO SUL', 4305108, '95020000', 'RS', '90102030000100', NULL, NULL, '0291234567', '(54) 3221-1600', NULL, 'cliente81@exemplo.com.br', 'nfe.cliente81@exemplo.com.br'),
  (82, 'FERNANDA COSTA', NULL, 'Rua Tiradentes', '200', NULL, 'Centro', 'CANOAS', 4304606, '92010000', 'RS', NULL, '12345678909', NULL, NULL, '(51) 3466-2211', '(51) 99466-3344', 'cliente82@exemplo.com.br', NULL);

-- Serviços. Descricao_reduzida guarda o código de tributação nacional (cTribNac), conferido em
-- Dlls\ListaServicos.dll; Lista_Servico é o item da LC 116 sem ponto (1401 = 14.01, 107 = 1.07).
INSERT INTO Tabela_Pro (Codigo, Descricao, Descricao_reduzida, Lista_Servico, Aliquota_ISS, Codigo_Tributacao_ISSQN) VALUES
  ('1001', 'Manutenção e conserto de máquinas e equipamentos', '140101', 1401, 4, 'N'),
  ('1002', 'Suporte técnico em informática', '010701', 107, 2, 'N'),
  ('1003', 'Projeto de engenharia', '070101', 701, 5, 'N'),
  ('1004', 'Instalação e montagem de equipamentos', '140601', 1406, 3, 'N'),
  ('1005', 'Licenciamento de uso de programa de computador', '010501', 105, 2, 'N'),
  ('170101', 'Consultoria empresarial', '170101', 1701, 5, 'N');

INSERT INTO Tabela_Status (Codigo, Descricao, Referencia) VALUES
  (105, 'Licenciamento ou cessão de direito de uso de programas de computação.', 'ListaServico'),
  (107, 'Suporte técnico em informática, inclusive instalação, configuração e manutenção de programas de computação e bancos de dados.', 'ListaServico'),
  (701, 'Engenharia, agronomia, agrimensura, arquitetura, geologia, urbanismo, paisagismo e congêneres.', 'ListaServico'),
  (1401, 'Lubrificação, limpeza, lustração, revisão, carga e recarga, conserto, restauração, blindagem, manutenção e conservação de máquinas, veículos, aparelhos, equipamentos, motores, elevadores ou de qualquer objeto.', 'ListaServico'),
  (1406, 'Instalação e montagem de aparelhos, máquinas e equipamentos, inclusive montagem industrial, prestados ao usuário final, exclusivamente com material por ele fornecido.', 'ListaServico'),
  (1701, 'Assessoria ou consultoria de qualquer natureza, não contida em outros itens desta lista.', 'ListaServico'),
  (1, 'Aberta', 'StatusOS'),
  (2, 'Encerrada', 'StatusOS');

INSERT INTO Tabela_Notas (Codigo, Natureza, Descricao) VALUES
  (1, 'PRESTAÇÃO DE SERVIÇO NO ESTADO', '59 - Nota Fiscal de Serviço Eletrônica');

-- Notas (Tabela_Nota1) e itens (Tabela_Nota2). Valores das retenções na nota; Rateio_Retencao
-- é a parte do ISS retido em cada item.
INSERT INTO Tabela_Nota1 (Link, Numero, Serie, Cliente, Unidade_negocio, Tipo_Nota, Valor, Desconto, Valor_ISS, Valor_PIS, Valor_COFINS, IR, Retencao_PIS, Retencao_COFINS, Retencao_Previdencia, ProtocoloNFe, ChaveNFe, StatusNFe, Tipo_Impressao, DadosAdicionais, ErroNFe, Situacao, CFOP) VALUES
-- Porto Alegre
  (101, 0, NULL, 11, 1, 1, 1000.00, 0, 36.00, 6.50, 30.00, 15.00, 6.50, 30.00, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (102, 0, NULL, 12, 1, 1, 250.00, 0, 5.00, 1.63, 7.50, 0, 0, 0, 0, NULL, NULL, NULL, 0, NULL, NULL, 1, '5933'),
  (103, 0, NULL, 1, 1, 1, 150.00, 0, 3.00, 0.98, 4.50, 0, 0, 0, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (104, 57, '1', 11, 1, 1, 2000.00, 0, 100.00, 13.00, 60.00, 0, 0, 0, 0, '2026000104', 'A7KQ-29XM', 4, 5, NULL, NULL, 1, '5933'),
  (105, 56, '1', 12, 1, 1, 300.00, 0, 6.00, 1.95, 9.00, 0, 0, 0, 0, '2026000105', 'B3TZ-81PL', 5, 5, NULL, 'Cancelamento de NFS-e homologado', 0, '5933'),
-- Nova Petrópolis
  (201, 0, NULL, 21, 2, 1, 1200.00, 0, 60.00, 7.80, 36.00, 0, 0, 0, 132.00, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (202, 0, NULL, 22, 2, 1, 800.00, 0, 40.00, 5.20, 24.00, 0, 0, 0, 0, NULL, NULL, 0, 0, 'Consultoria em gestão de processos|Contrato 15/2026', NULL, 1, '5933'),
  (203, 12, '1', 21, 2, 1, 450.00, 0, 18.00, 2.93, 13.50, 0, 0, 0, 0, '2026000203', 'NP2026X12', 4, 5, NULL, NULL, 1, '5933'),
  (204, 0, NULL, 1, 2, 1, 150.00, 0, 7.50, 0.98, 4.50, 0, 0, 0, 0, NULL, NULL, NULL, 0, NULL, NULL, 1, '5933'),
-- Esteio
  (301, 0, NULL, 31, 3, 1, 500.00, 0, 16.00, 3.25, 15.00, 7.50, 0, 0, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (302, 0, NULL, 32, 3, 1, 180.00, 0, 5.40, 1.17, 5.40, 0, 0, 0, 0, NULL, NULL, NULL, 0, NULL, NULL, 1, '5933'),
  (303, 33, '1', 31, 3, 1, 900.00, 0, 45.00, 5.85, 27.00, 0, 0, 0, 0, '2026000303', 'E5R8T2W9', 4, 5, NULL, NULL, 1, '5933'),
  (304, 0, NULL, 1, 3, 1, 90.00, 0, 2.70, 0.59, 2.70, 0, 0, 0, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
-- Montenegro
  (401, 0, NULL, 41, 4, 1, 700.00, 0, 14.00, 4.55, 21.00, 0, 4.55, 21.00, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (402, 0, NULL, 42, 4, 1, 120.00, 0, 2.40, 0.78, 3.60, 0, 0, 0, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (403, 8, '1', 41, 4, 1, 350.00, 0, 14.00, 2.28, 10.50, 0, 0, 0, 0, '2026000403', 'M4N7B1V6', 4, 5, NULL, NULL, 1, '5933'),
  (404, 0, NULL, 1, 4, 1, 60.00, 0, 1.20, 0.39, 1.80, 0, 0, 0, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
-- Osório
  (501, 0, NULL, 51, 5, 1, 1000.00, 0, 36.00, 6.50, 30.00, 0, 0, 0, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (502, 0, NULL, 52, 5, 1, 260.00, 0, 7.80, 1.69, 7.80, 0, 0, 0, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (503, 21, '1', 51, 5, 1, 1500.00, 0, 75.00, 9.75, 45.00, 0, 0, 0, 0, '503', '8f3a6c1e9b2d4075', 4, 5, NULL, NULL, 1, '5933'),
-- Bento Gonçalves
  (601, 0, NULL, 61, 6, 1, 1000.00, 0, 37.20, 6.50, 30.00, 0, 0, 0, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (602, 0, NULL, 62, 6, 1, 95.00, 0, 1.90, 0.62, 2.85, 0, 0, 0, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (603, 44, '1', 61, 6, 1, 520.00, 0, 20.80, 3.38, 15.60, 0, 0, 0, 0, '603', 'c41e7a92d5b08f63', 4, 5, NULL, NULL, 1, '5933'),
-- Rolante
  (701, 0, NULL, 71, 7, 1, 380.00, 0, 15.20, 2.47, 11.40, 0, 0, 0, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (702, 0, NULL, 72, 7, 1, 300.00, 0, 6.00, 1.96, 9.00, 0, 0, 0, 0, NULL, NULL, NULL, 0, NULL, NULL, 1, '5933'),
  (703, 5, '1', 71, 7, 1, 410.00, 0, 12.30, 2.67, 12.30, 0, 0, 0, 0, '703', '9d2b5e8a1c7f4036', 4, 5, NULL, NULL, 1, '5933'),
-- ambiente nacional
  (801, 0, NULL, 81, 8, 1, 1500.00, 0, 30.00, 9.75, 45.00, 22.50, 9.75, 45.00, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (802, 0, NULL, 82, 8, 1, 400.00, 0, 16.00, 2.60, 12.00, 0, 0, 0, 0, NULL, NULL, 0, 0, NULL, NULL, 1, '5933'),
  (803, 7, '1', 81, 8, 1, 2500.00, 0, 125.00, 16.25, 75.00, 0, 0, 0, 0, '803', '43149022110764374000137000000000000726124829135763', 4, 5, NULL, NULL, 1, '5933');

INSERT INTO Tabela_Nota2 (Link, Codigo, Numero, Valor, Base_ISS, Aliquota_ISS, Valor_ISS, Valor_PIS, Valor_COFINS, Rateio_Retencao, Numero_Serie) VALUES
  (101, '1001', 0, 600.00, 600.00, 4, 24.00, 3.90, 18.00, 0, NULL),
  (101, '1004', 0, 400.00, 400.00, 3, 12.00, 2.60, 12.00, 0, NULL),
  (102, '1002', 0, 250.00, 250.00, 2, 5.00, 1.63, 7.50, 0, NULL),
  (103, '1005', 0, 150.00, 150.00, 2, 3.00, 0.98, 4.50, 0, NULL),
  (104, '1003', 57, 2000.00, 2000.00, 5, 100.00, 13.00, 60.00, 0, NULL),
  (105, '1002', 56, 300.00, 300.00, 2, 6.00, 1.95, 9.00, 0, NULL),
  (201, '1003', 0, 1200.00, 1200.00, 5, 60.00, 7.80, 36.00, 60.00, NULL),
  (202, '170101', 0, 800.00, 800.00, 5, 40.00, 5.20, 24.00, 0, NULL),
  (203, '1001', 12, 450.00, 450.00, 4, 18.00, 2.93, 13.50, 0, NULL),
  (204, '1003', 0, 150.00, 150.00, 5, 7.50, 0.98, 4.50, 0, NULL),
  (301, '1001', 0, 300.00, 300.00, 4, 12.00, 1.95, 9.00, 0, NULL),
  (301, '1002', 0, 200.00, 200.00, 2, 4.00, 1.30, 6.00, 0, NULL),
  (302, '1004', 0, 180.00, 180.00, 3, 5.40, 1.17, 5.40, 0, NULL),
  (303, '1003', 33, 900.00, 900.00, 5, 45.00, 5.85, 27.00, 0, NULL),
  (304, '1004', 0, 90.00, 90.00, 3, 2.70, 0.59, 2.70, 0, NULL),
  (401, '1005', 0, 700.00, 700.00, 2, 14.00, 4.55, 21.00, 0, NULL),
  (402, '1002', 0, 120.00, 120.00, 2, 2.40, 0.78, 3.60, 0, NULL),
  (403, '1001', 8, 350.00, 350.00, 4, 14.00, 2.28, 10.50, 0, NULL),
  (404, '1002', 0, 60.00, 60.00, 2, 1.20, 0.39, 1.80, 0, NULL),
  (501, '1001', 0, 500.00, 500.00, 4, 20.00, 3.25, 15.00, 0, NULL),
  (501, '1001', 0, 300.00, 300.00, 4, 12.00, 1.95, 9.00, 0, NULL),
  (501, '1002', 0, 200.00, 200.00, 2, 4.00, 1.30, 6.00, 0, NULL),
  (502, '1004', 0, 260.00, 260.00, 3, 7.80, 1.69, 7.80, 0, NULL),
  (503, '1003', 21, 1500.00, 1500.00, 5, 75.00, 9.75, 45.00, 0, NULL),
  (601, '1004', 0, 640.00, 640.00, 3, 19.20, 4.16, 19.20, 0, 'SN-4471-A'),
  (601, '1003', 0, 360.00, 360.00, 5, 18.00, 2.34, 10.80, 0, NULL),
  (602, '1002', 0, 95.00, 95.00, 2, 1.90, 0.62, 2.85, 0, NULL),
  (603, '1001', 44, 520.00, 520.00, 4, 20.80, 3.38, 15.60, 0, NULL),
  (701, '1001', 0, 380.00, 380.00, 4, 15.20, 2.47, 11.40, 0, NULL),
  (702, '1005', 0, 210.00, 210.00, 2, 4.20, 1.37, 6.30, 0, NULL),
  (702, '1002', 0, 90.00, 90.00, 2, 1.80, 0.59, 2.70, 0, NULL),
  (703, '1004', 5, 410.00, 410.00, 3, 12.30, 2.67, 12.30, 0, NULL),
  (801, '1002', 0, 1500.00, 1500.00, 2, 30.00, 9.75, 45.00, 0, NULL),
  (802, '1001', 0, 400.00, 400.00, 4, 16.00, 2.60, 12.00, 0, NULL),
  (803, '1003', 7, 2500.00, 2500.00, 5, 125.00, 16.25, 75.00, 0, NULL);

-- Senha mestre "MESTRE" cifrada por DbCustomizacao.Encriptado. E-mail direto (EnvioEmail 0) pelo
-- servidor SMTP de teste (stubs/smtp) em 127.0.0.1:8025, com autenticação (sem ela o programa pede
-- as credenciais do Windows, que o SmtpClient do Mono não tem); Email_Usuario é o remetente.
INSERT INTO Tabela_Config (Minha_UN, Senha, TaxaJuros, Email_Host, Email_Port, Email_Autenticacao, Email_Usuario, Email_Senha, NFSe_Guilhotina, NFSe_Espacamento_Reduzido, SimplesNacional, EnvioEmail) VALUES
  (1, 'PVVeUV', 2.5, '127.0.0.1', '8025', 1, 'nfse@exemplo.com.br', 'senha123', 1, 0, 0, 0);

-- Senhas cifradas: 1 = "1234", 2 = "4321". O funcionário 2 não tem tema (vale o padrão 2899).
INSERT INTO Tabela_Fun (Codigo, Nome, Senha, Senha_Auxiliar, Administrativo, Gerente, Vendedor, Operador, Loja, TemaGarlavel) VALUES
  (1, 'ADMINISTRADOR', '4C6E', '', 1, 1, 0, 1, -1, 2899),
  (2, 'VENDEDOR', '7D5B', '', 0, 0, 1, 0, 1, NULL);

INSERT INTO TABELA_HABILITA (CODIGO, FUNCIONARIO, HABILITADO) VALUES
  (1, 1, 1),
  (2, 1, 1),
  (1, 2, 0);

INSERT INTO Tabela_NF (NFSe) VALUES (NULL);

-- Datas relativas ao dia da criação do banco (texto 'yyyy-MM-dd HH:mm:ss').
UPDATE Tabela_Nota1 SET Dia = date('now', 'localtime') || ' 00:00:00', Data_Inclusao = datetime('now', 'localtime')
  WHERE IFNULL(StatusNFe, 0) = 0;
UPDATE Tabela_Nota1 SET Dia = date('now', 'localtime', '-2 days') || ' 00:00:00',
  DataTxNfe = datetime('now', 'localtime', 'start of day', '-2 days', '+10 hours', '+15 minutes'),
  Data_Inclusao = datetime('now', 'localtime', 'start of day', '-2 days', '+10 hours', '+15 minutes')
  WHERE StatusNFe IN (4, 5);
UPDATE Tabela_Nota2 SET Dia = (SELECT Tabela_Nota1.Dia FROM Tabela_Nota1 WHERE Tabela_Nota1.Link = Tabela_Nota2.Link);

-- Contas a receber e fluxo de caixa: uma linha por nota (recebem o número da NFS-e).
INSERT INTO Tabela_Caderno (Link, Num_NF, Duplicata, Transmitido, Data_Transmissao, Banco, Tipo)
  SELECT Link, Numero, Link || '/1', 0, NULL, NULL, 0 FROM Tabela_Nota1;
INSERT INTO Tabela_Fluxo (Link, Numero)
  SELECT Link, Numero FROM Tabela_Nota1;

-- Ordens de serviço do dia das notas 101 e 301 ainda sem nota (NumeroNF 0), e a da nota 104.
INSERT INTO Tabela_OS (NumeroNF, Data_Nota, Unidade_Negocio)
  SELECT Numero, Dia, Unidade_negocio FROM Tabela_Nota1 WHERE Link IN (101, 104, 301);
