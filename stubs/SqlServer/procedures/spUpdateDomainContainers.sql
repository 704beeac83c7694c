-- Stands in for SQL Server: stored procedure spUpdateDomainContainers(@domain_id, @added, @updated, @deleted, @children).
-- A @children row: group_container_guid is the container or group, related_object_guid the object in it.
-- @deleted is removed at the end of the sync, by spDeleteDomainContainers.
INSERT INTO group_container (domain_id, name, dn, guid, type, full_path)
    SELECT @domain_id, name, dn, guid, type, full_path FROM added;

UPDATE group_container SET name = u.name, dn = u.dn, type = u.type, full_path = u.full_path
    FROM updated u
    WHERE group_container.guid = u.guid AND group_container.domain_id = @domain_id;

DELETE FROM group_container_parents WHERE group_container_id IN
    (SELECT id FROM group_container WHERE domain_id = @domain_id AND type < 100);

INSERT INTO group_container_parents (group_container_id, parent_id)
    SELECT child.id, parent.id FROM children r
    JOIN group_container child ON child.guid = r.related_object_guid AND child.domain_id = @domain_id AND child.type < 100
    JOIN group_container parent ON parent.guid = r.group_container_guid AND parent.domain_id = @domain_id;
