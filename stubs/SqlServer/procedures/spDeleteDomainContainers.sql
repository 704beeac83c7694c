-- Stands in for SQL Server: stored procedure spDeleteDomainContainers(@domain_id, @deleted).
-- Deletes the domain's containers whose guid is in @deleted, with their parent rows.
DROP TABLE IF EXISTS temp.gone;
CREATE TEMP TABLE gone AS
    SELECT id FROM group_container WHERE domain_id = @domain_id AND guid IN (SELECT guid FROM deleted);
DELETE FROM group_container_parents
    WHERE group_container_id IN (SELECT id FROM gone) OR parent_id IN (SELECT id FROM gone);
DELETE FROM group_container_users_parents WHERE group_container_id IN (SELECT id FROM gone);
DELETE FROM group_container WHERE id IN (SELECT id FROM gone);
