-- STAND-IN seed, not a real customer database: a database with no ERP tables (the agent must refuse it),
-- run by SQLite when the SQL Server stand-in creates ETIKET.
CREATE TABLE Etiketler(Id INT PRIMARY KEY, Kod NVARCHAR(20), Aciklama NVARCHAR(100));
INSERT INTO Etiketler VALUES (1, 'RAF-A', 'A rafı'), (2, 'RAF-B', 'B rafı');
