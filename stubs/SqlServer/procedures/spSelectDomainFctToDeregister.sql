-- Stands in for SQL Server: stored procedure spSelectDomainFctToDeregister(@domain_id, @deleted_users).
-- Returns uid and online of the clients whose user is one of the domain's @deleted_users.
SELECT clients.uid, clients.online FROM clients
    JOIN Users ON Users.id = clients.user_id
    WHERE Users.ldap_id = (SELECT ldap_id FROM domain WHERE id = @domain_id)
        AND Users.guid IN (SELECT guid FROM deleted_users);
