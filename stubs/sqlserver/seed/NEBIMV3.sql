-- STAND-IN seed, not a real Nebim V3 database: a few Nebim V3 tables with sample rows, run by SQLite
-- when the SQL Server stand-in creates NEBIMV3.
CREATE TABLE cdCompany(CompanyCode SMALLINT PRIMARY KEY, CompanyName NVARCHAR(100));
INSERT INTO cdCompany VALUES (1, 'ÖRNEK MAĞAZACILIK A.Ş.');
CREATE TABLE cdOffice(OfficeCode NVARCHAR(5) PRIMARY KEY, CompanyCode SMALLINT);
INSERT INTO cdOffice VALUES ('M01', 1), ('M02', 1);
CREATE TABLE cdOfficeDesc(OfficeCode NVARCHAR(5), LangCode NVARCHAR(5), OfficeDescription NVARCHAR(200));
INSERT INTO cdOfficeDesc VALUES ('M01', 'TR', 'Merkez Mağaza'), ('M02', 'TR', 'Kadıköy Şube');
CREATE TABLE trInvoiceHeader(InvoiceHeaderID NVARCHAR(36) PRIMARY KEY, InvoiceNumber NVARCHAR(30), InvoiceDate DATETIME, OfficeCode NVARCHAR(5), CompanyCode SMALLINT);
INSERT INTO trInvoiceHeader VALUES ('a1', 'M01-2026-1', '2026-02-01 00:00:00', 'M01', 1), ('a2', 'M02-2026-1', '2026-02-03 00:00:00', 'M02', 1);
