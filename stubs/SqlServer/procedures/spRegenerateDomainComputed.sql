-- Stands in for SQL Server: stored procedure spRegenerateDomainComputed(@domain_id).
-- Recomputes the domain's summary row: containers, groups, devices and users.
DELETE FROM domain_computed WHERE domain_id = @domain_id;
INSERT INTO domain_computed (domain_id, container_count, group_count, device_count, user_count)
    SELECT @domain_id,
        (SELECT count(*) FROM group_container WHERE domain_id = @domain_id AND type <> 4),
        (SELECT count(*) FROM group_container WHERE domain_id = @domain_id AND type = 4),
        (SELECT count(*) FROM Devices WHERE domain_id = @domain_id),
        (SELECT count(*) FROM Users WHERE ldap_id = (SELECT ldap_id FROM domain WHERE id = @domain_id));
