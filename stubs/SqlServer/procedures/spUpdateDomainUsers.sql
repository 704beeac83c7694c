-- Stands in for SQL Server: stored procedure spUpdateDomainUsers(@domain_id, @added, @updated, @deleted, @user_parents).
-- A user in @deleted named as a user in @added is a duplicate (the account was recreated): its client
-- users move to the new user, and spDeleteDuplicateDomainUsers deletes it later. Returns the duplicates'
-- ids, then uid, old_user_id and new_user_id for each client user moved.
DROP TABLE IF EXISTS temp.dup;
CREATE TEMP TABLE dup AS
    SELECT id, name FROM Users
    WHERE ldap_id = (SELECT ldap_id FROM domain WHERE id = @domain_id)
        AND guid IN (SELECT guid FROM deleted) AND name IN (SELECT name FROM added);

INSERT INTO Users (ldap_id, dn, guid, sid, name, ext_name, email, phone, office, country, city, title,
        department, company, manager, employee_id)
    SELECT (SELECT ldap_id FROM domain WHERE id = @domain_id), dn, guid, sid, name, ext_name, email, phone,
        office, country, city, title, department, company, manager, employee_id
    FROM added;

UPDATE Users SET dn = u.dn, sid = u.sid, name = u.name, ext_name = u.ext_name, email = u.email,
        phone = u.phone, office = u.office, country = u.country, city = u.city, title = u.title,
        department = u.department, company = u.company, manager = u.manager, employee_id = u.employee_id
    FROM updated u
    WHERE Users.guid = u.guid AND Users.ldap_id = (SELECT ldap_id FROM domain WHERE id = @domain_id);

DROP TABLE IF EXISTS temp.moved;
CREATE TEMP TABLE moved AS
    SELECT client_users.uid, dup.id AS old_user_id, n.id AS new_user_id FROM client_users
    JOIN dup ON dup.id = client_users.user_id
    JOIN Users n ON n.name = dup.name AND n.guid IN (SELECT guid FROM added)
        AND n.ldap_id = (SELECT ldap_id FROM domain WHERE id = @domain_id);
UPDATE client_users SET user_id = moved.new_user_id
    FROM moved WHERE client_users.uid = moved.uid AND client_users.user_id = moved.old_user_id;

DELETE FROM Users WHERE ldap_id = (SELECT ldap_id FROM domain WHERE id = @domain_id)
    AND guid IN (SELECT guid FROM deleted) AND id NOT IN (SELECT id FROM dup);

DELETE FROM group_container_users_parents WHERE user_id IN
    (SELECT id FROM Users WHERE ldap_id = (SELECT ldap_id FROM domain WHERE id = @domain_id));
INSERT INTO group_container_users_parents (user_id, group_container_id)
    SELECT Users.id, gc.id FROM user_parents r
    JOIN Users ON Users.guid = r.related_object_guid AND Users.ldap_id = (SELECT ldap_id FROM domain WHERE id = @domain_id)
    JOIN group_container gc ON gc.guid = r.group_container_guid AND gc.domain_id = @domain_id;

SELECT id FROM dup;
SELECT uid, old_user_id, new_user_id FROM moved;
