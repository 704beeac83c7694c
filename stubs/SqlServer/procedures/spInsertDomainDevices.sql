-- Stands in for SQL Server: stored procedure spInsertDomainDevices(@domain_id, @computers, @computer_parents).
-- Inserts @computers as the domain's devices, in the container @computer_parents names, and returns them.
INSERT INTO Devices (guid, host, country, city, office, owner, samaccountname, created_by, os_version,
        os_servicepack, ip_addr, ipv6_addr, dn, dnshostname, domain_id, group_container_id, orig_container_id)
    SELECT c.guid, c.host, c.country, c.city, c.office, c.owner, c.samaccountname, c.created_by, c.os_version,
        c.os_servicepack, c.ip_addr, c.ipv6_addr, c.dn, c.dnshostname, @domain_id, gc.id, gc.id
    FROM computers c
    LEFT JOIN computer_parents p ON p.related_object_guid = c.guid
    LEFT JOIN group_container gc ON gc.guid = p.group_container_guid AND gc.domain_id = @domain_id;

SELECT id, guid, host, country, city, office, owner, samaccountname, created_by, os_version, os_servicepack,
        ip_addr, ipv6_addr, dn, dnshostname, domain_id, group_container_id, orig_container_id
    FROM Devices WHERE domain_id = @domain_id AND guid IN (SELECT guid FROM computers);
