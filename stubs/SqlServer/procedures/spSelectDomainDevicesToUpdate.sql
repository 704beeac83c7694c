-- Stands in for SQL Server: stored procedure spSelectDomainDevicesToUpdate(@domain_id, @computers, @computer_parents).
-- Updates the domain's devices matched by guid (and their container) and returns them.
UPDATE Devices SET host = c.host, country = c.country, city = c.city, office = c.office, owner = c.owner,
        samaccountname = c.samaccountname, os_version = c.os_version, os_servicepack = c.os_servicepack,
        ip_addr = c.ip_addr, ipv6_addr = c.ipv6_addr, dn = c.dn, dnshostname = c.dnshostname,
        group_container_id = IFNULL(gc.id, Devices.group_container_id),
        orig_container_id = IFNULL(gc.id, Devices.orig_container_id)
    FROM computers c
    LEFT JOIN computer_parents p ON p.related_object_guid = c.guid
    LEFT JOIN group_container gc ON gc.guid = p.group_container_guid AND gc.domain_id = @domain_id
    WHERE Devices.guid = c.guid AND Devices.domain_id = @domain_id;

SELECT id, guid, host, country, city, office, owner, samaccountname, created_by, os_version, os_servicepack,
        ip_addr, ipv6_addr, dn, dnshostname, domain_id, group_container_id, orig_container_id
    FROM Devices WHERE domain_id = @domain_id AND guid IN (SELECT guid FROM computers);
