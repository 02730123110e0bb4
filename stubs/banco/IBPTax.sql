-- Stand-in: IBPTax.dll, a tabela de tributos aproximados (IBPT) que fica ao lado do executável
-- (um banco Access com nome .dll; aqui SQLite, criado por criar.sh). TBL_IBPT: Codigo é o item
-- da LC 116 sem ponto (1401 = 14.01, 107 = 1.07) quando Tabela = 2 (serviços); as alíquotas são
-- percentuais. Só os itens dos produtos de demonstração de banco.sql, mais uma linha de outra
-- tabela (Tabela 0, mercadorias) com código igual, que as consultas (Tabela = 2) não devem ver.

CREATE TABLE TBL_IBPT (
  Codigo INT,
  Tabela INT,
  aliqNac DOUBLE,
  aliqEst DOUBLE,
  aliqMun DOUBLE
);

INSERT INTO TBL_IBPT (Codigo, Tabela, aliqNac, aliqEst, aliqMun) VALUES
  (105, 2, 13.45, 0, 2),
  (107, 2, 13.45, 0, 2),
  (701, 2, 13.45, 0, 5),
  (1401, 2, 13.45, 0, 4),
  (1406, 2, 13.45, 0, 3),
  (1701, 2, 13.45, 0, 5),
  (1401, 0, 15.45, 18, 0);
