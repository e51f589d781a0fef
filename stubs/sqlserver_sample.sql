-- Sample rows for a run by hand of the SQL Server stand-in (not the vendors' data): what the scales' own software
-- would have written. `python3 stubs/sqlserver_stub.py PORT stubs/sqlserver_sample.sql` runs it into each new database.
-- Sadr: receipt 17 (total barcode 2403051020), a weighed line and a counted one.
INSERT INTO SADR_Item (PluNo, PluUnit, UnitPrice, IndexBarcode, PluName, DeleteFlag) VALUES (1, 1, 15000, '621', 'Apple', 0), (2, 2, 32000, '622', 'Milk', 0);
INSERT INTO SADR_Total VALUES (40, '2403051020', 17, '2024-03-05 10:20:30');
INSERT INTO SADR_Detail VALUES (40, 1, 1, 0, 1.25, 15000), (40, 2, 2, 3, 0, 32000);
-- Mahak: invoice 12 of scale 3 in serial 14020815 (barcode 14020815001203000000000000), and scale (host) 1 holding 1250 g.
INSERT INTO mKala (ID, HostId, kMemoryNumber, kName, kBarcode) VALUES (9, 3, 7, 'Cheese', '627'), (10, 3, 8, 'Egg', '628');
INSERT INTO mSale VALUES (14020815, 3, 12, '2024-03-06 08:00:00', 9, 1, 1250, 0, 48000, 0), (14020815, 3, 12, '2024-03-06 08:00:00', 10, 2, 0, 4, 2500, 1);
INSERT INTO mAction VALUES (1, 1, 1250);
