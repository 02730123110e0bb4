-- Stand-in: Dlls\ListaServicos.dll, a lista de serviços que o ERP instala ao lado do seu banco
-- (um banco Access com nome .dll; aqui SQLite, criado por criar.sh). Tabela_Servicos tem os
-- itens da LC 116 ("14.01", Pai vazio) e, abaixo deles, os códigos de tributação nacional
-- (cTribNac, "140101", Pai = item). DbNFSe confere nela Tabela_Pro.Descricao_reduzida e o
-- código do item da nota; Tabela_Lista (item "14.01" e descrição) é lida por
-- ConsultaServicoDll_DBSeller. Só os códigos dos produtos de demonstração de banco.sql.

CREATE TABLE Tabela_Servicos (
  Codigo TEXT(20) PRIMARY KEY,
  Descricao TEXT(255),
  Pai TEXT(20)
);

CREATE TABLE Tabela_Lista (
  Codigo TEXT(10) PRIMARY KEY,
  Descricao TEXT(255)
);

INSERT INTO Tabela_Servicos (Codigo, Descricao, Pai) VALUES
  ('1.05', 'Licenciamento ou cessão de direito de uso de programas de computação.', NULL),
  ('1.07', 'Suporte técnico em informática, inclusive instalação, configuração e manutenção de programas de computação e bancos de dados.', NULL),
  ('7.01', 'Engenharia, agronomia, agrimensura, arquitetura, geologia, urbanismo, paisagismo e congêneres.', NULL),
  ('14.01', 'Lubrificação, limpeza, lustração, revisão, carga e recarga, conserto, restauração, blindagem, manutenção e conservação de máquinas, veículos, aparelhos, equipamentos, motores, elevadores ou de qualquer objeto.', NULL),
  ('14.06', 'Instalação e montagem de aparelhos, máquinas e equipamentos, inclusive montagem industrial, prestados ao usuário final, exclusivamente com material por ele fornecido.', NULL),
  ('17.01', 'Assessoria ou consultoria de qualquer natureza, não contida em outros itens desta lista.', NULL),
  ('010501', 'Licenciamento ou cessão de direito de uso de programas de computação.', '1.05'),
  ('010701', 'Suporte técnico em informática, inclusive instalação, configuração e manutenção de programas de computação e bancos de dados.', '1.07'),
  ('070101', 'Engenharia e congêneres, exceto a elaboração de projetos de engenharia.', '7.01'),
  ('140101', 'Lubrificação, limpeza, revisão, conserto, manutenção e conservação de máquinas, aparelhos e equipamentos.', '14.01'),
  ('140601', 'Instalação e montagem de aparelhos, máquinas e equipamentos, prestados ao usuário final, exclusivamente com material por ele fornecido.', '14.06'),
  ('170101', 'Assessoria ou consultoria de qualquer natureza, não contida em outros itens desta lista.', '17.01');

INSERT INTO Tabela_Lista (Codigo, Descricao) VALUES
  ('1.05', 'Licenciamento ou cessão de direito de uso de programas de computação.'),
  ('1.07', 'Suporte técnico em informática, inclusive instalação, configuração e manutenção de programas de computação e bancos de dados.'),
  ('7.01', 'Engenharia, agronomia, agrimensura, arquitetura, geologia, urbanismo, paisagismo e congêneres.'),
  ('14.01', 'Lubrificação, limpeza, lustração, revisão, carga e recarga, conserto, restauração, blindagem, manutenção e conservação de máquinas, veículos, aparelhos, equipamentos, motores, elevadores ou de qualquer objeto.'),
  ('14.06', 'Instalação e montagem de aparelhos, máquinas e equipamentos, inclusive montagem industrial, prestados ao usuário final, exclusivamente com material por ele fornecido.'),
  ('17.01', 'Assessoria ou consultoria de qualquer natureza, não contida em outros itens desta lista.');
