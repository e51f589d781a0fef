-- Stand-in schema (not the vendors' own) of the label scales' SQL Server databases, for sqlserver_stub.py.
-- Written from the callers (SadrDBScale, MahakDBScale): the columns they read and write, with the SQL types
-- whose TDS types match their casts ((int) -> INT, (double) -> FLOAT, (DateTime) -> DATETIME, (string) -> NVARCHAR).
-- The stand-in runs it on SQLite, with `dbo` as an attached database; the Mahak procedures sp_SetKala and
-- sp_GetActions are Python functions in sqlserver_stub.py.

-- Sadr: the items the scale sells, and its sales (one SADR_Total a receipt, one SADR_Detail a line).
-- PluNo is the item's key: SendPatrs updates the items it finds and inserts the others; DeletePatrs sets DeleteFlag.
CREATE TABLE dbo.SADR_Item (PluNo INT PRIMARY KEY, PluUnit INT, UnitPrice DECIMAL(18,2), PluCost DECIMAL(18,2), BarFlags INT,
    ItemCode INT, IndexBarcode NVARCHAR(50), PluName NVARCHAR(100), DeleteFlag BIT);
CREATE TABLE dbo.SADR_Total (TotalID INT PRIMARY KEY, TotalBarcode NVARCHAR(50), ReceiptNo INT, SaleDateTime DATETIME);
CREATE TABLE dbo.SADR_Detail (TotalID INT, TransNo INT, PluNo INT, QTY FLOAT, Weight FLOAT, Uprice INT);

-- Mahak: the items kept per scale (host), its sales, and the scale's current grams that sp_GetActions reads.
CREATE TABLE dbo.mKala (ID INTEGER PRIMARY KEY, HostId INT, kMemoryNumber INT, kName NVARCHAR(100), kPrice DECIMAL(18,2),
    kBarcode NVARCHAR(50), kIsActive BIT, kDiscount DECIMAL(18,2), kVazni BIT);
CREATE TABLE dbo.mSale (SaleSerial INT, sNo INT, sFactorNumber INT, sDT DATETIME, kalaID INT, sMemoryNumber INT,
    sWeight FLOAT, sCount FLOAT, sUnitPrice DECIMAL(18,2), sVazni INT);
CREATE TABLE dbo.mAction (HostId INT, CommId INT, Result INT);
