-- Stands in for SQL Server: stored procedure spSelectDomainFctUsersToDelete(@domain_id, @deleted_users).
-- Returns user_id of the client users whose user is one of the domain's @deleted_users.
SELECT client_users.user_id FROM client_users
    JOIN Users ON Users.id = client_users.user_id
    WHERE Users.ldap_id = (SELECT ldap_id FROM domain WHERE id = @domain_id)
        AND Users.guid IN (SELECT guid FROM deleted_users);
