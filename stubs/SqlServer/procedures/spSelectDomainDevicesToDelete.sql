-- Stands in for SQL Server: stored procedure spSelectDomainDevicesToDelete(@domain_id, @deleted_computers).
-- Deletes the domain's devices whose guid is in @deleted_computers and returns their ids.
DROP TABLE IF EXISTS temp.gone;
CREATE TEMP TABLE gone AS
    SELECT id FROM Devices WHERE domain_id = @domain_id AND guid IN (SELECT guid FROM deleted_computers);
DELETE FROM Devices WHERE id IN (SELECT id FROM gone);
SELECT id FROM gone;
