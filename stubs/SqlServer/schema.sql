-- Stands in for SQL Server: one database's tables and table types, in SQLite. Every database
-- (WELNEVIK and each WELNEVIK_<site>) takes this same schema:
--   sqlite3 FCEMS/WELNEVIK.db < schema.sql
-- Columns declared BIT read back as bool, as SQL Server's bit does.

CREATE TABLE vdom (id INTEGER PRIMARY KEY, name TEXT NOT NULL, commands TEXT);
CREATE TABLE daemon_ports (name TEXT PRIMARY KEY, port INTEGER NOT NULL);
CREATE TABLE logsource (source_id INTEGER PRIMARY KEY, level TEXT NOT NULL);
CREATE TABLE log (id INTEGER PRIMARY KEY, source INTEGER, level INTEGER, message TEXT, time TEXT);

CREATE TABLE ldap (
    id INTEGER PRIMARY KEY, host TEXT, port INTEGER, basedn TEXT NOT NULL DEFAULT '',
    user TEXT, pass TEXT, protocol TEXT, cert_file BLOB,
    sync_mins INTEGER NOT NULL DEFAULT 60, last_enumerated TEXT,
    enumerating BIT NOT NULL DEFAULT 0, error_msg TEXT NOT NULL DEFAULT '',
    ldap_error_code INTEGER NOT NULL DEFAULT 0, show_progress BIT NOT NULL DEFAULT 0,
    sync_progress INTEGER NOT NULL DEFAULT 0);
CREATE TABLE email_alert_types (type TEXT PRIMARY KEY, enabled BIT NOT NULL DEFAULT 0);
CREATE TABLE ldap_sync_error_alert (id INTEGER PRIMARY KEY, ldap_id INTEGER, error_msg TEXT, error_code INTEGER);

CREATE TABLE domain (
    id INTEGER PRIMARY KEY, ldap_id INTEGER, displayname TEXT, domain_name TEXT,
    rootName TEXT, netbiosname TEXT, GUID TEXT);
CREATE TABLE domain_computed (
    domain_id INTEGER PRIMARY KEY, container_count INTEGER, group_count INTEGER,
    device_count INTEGER, user_count INTEGER);

-- type: ContainerType (0 Unknown, 1 Workgroup, 2 Ou, 3 Container, 4 Group, 100 and up not from the directory)
CREATE TABLE group_container (
    id INTEGER PRIMARY KEY, domain_id INTEGER, name TEXT, dn TEXT, guid TEXT,
    type INTEGER NOT NULL, full_path TEXT, policy INTEGER);
CREATE TABLE group_container_parents (group_container_id INTEGER NOT NULL, parent_id INTEGER NOT NULL);

CREATE TABLE Devices (
    id INTEGER PRIMARY KEY, guid TEXT, host TEXT, country TEXT, city TEXT, office TEXT,
    owner TEXT, samaccountname TEXT, dnshostname TEXT, dn TEXT, os_version TEXT,
    os_servicepack TEXT, ip_addr TEXT, ipv6_addr TEXT, created_by INTEGER,
    group_container_id INTEGER, orig_container_id INTEGER, domain_id INTEGER, policy INTEGER);

CREATE TABLE Users (
    id INTEGER PRIMARY KEY, ldap_id INTEGER, dn TEXT, guid TEXT, sid TEXT, name TEXT,
    ext_name TEXT, email TEXT, phone TEXT, office TEXT, country TEXT, city TEXT, title TEXT,
    department TEXT, company TEXT, manager TEXT, employee_id TEXT);
CREATE TABLE group_container_users_parents (user_id INTEGER NOT NULL, group_container_id INTEGER NOT NULL);

-- Clients (uid) and the users signed in on them.
CREATE TABLE clients (uid TEXT PRIMARY KEY, user_id INTEGER, online BIT NOT NULL DEFAULT 0);
CREATE TABLE client_users (uid TEXT NOT NULL, user_id INTEGER NOT NULL);

-- Table types: each is an empty table of its name.
CREATE TABLE generic_guid_type (guid TEXT);
CREATE TABLE generic_id_type (id INTEGER);
CREATE TABLE group_container_type (name TEXT, dn TEXT, guid TEXT, type INTEGER, full_path TEXT);
CREATE TABLE group_container_relative_type (group_container_guid TEXT, related_object_guid TEXT);
CREATE TABLE devices_table_type (
    guid TEXT, host TEXT, country TEXT, city TEXT, office TEXT, owner TEXT, samaccountname TEXT,
    created_by INTEGER, os_version TEXT, os_servicepack TEXT, ip_addr TEXT, ipv6_addr TEXT,
    dn TEXT, dnshostname TEXT);
CREATE TABLE users_type (
    dn TEXT, guid TEXT, sid TEXT, name TEXT, ext_name TEXT, email TEXT, phone TEXT, office TEXT,
    country TEXT, city TEXT, title TEXT, department TEXT, company TEXT, manager TEXT, employee_id TEXT);
