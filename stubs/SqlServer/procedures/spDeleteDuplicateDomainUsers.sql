-- Stands in for SQL Server: stored procedure spDeleteDuplicateDomainUsers(@duplicated).
DELETE FROM group_container_users_parents WHERE user_id IN (SELECT id FROM duplicated);
DELETE FROM Users WHERE id IN (SELECT id FROM duplicated);
