#!/bin/sh
# Installs the system packages the parts need (Debian 12, as root). Safe to run again.
set -e
PACKAGES="mono-runtime libmono-system-io-compression4.0-cil libmono-system-io-compression-filesystem4.0-cil libmono-system-xml-linq4.0-cil libmono-system-core4.0-cil libmono-system-xml4.0-cil"
# EvveLor's services: Samba AD DC, ldap-utils (ldapsearch), Redis, openssl (the lab CA)
PACKAGES="$PACKAGES samba samba-ad-dc samba-ad-provision samba-dsdb-modules ldb-tools ldap-utils redis-server openssl"
# the SQL Server stand-in's databases are made with sqlite3 (scripts/services.sh)
PACKAGES="$PACKAGES sqlite3"
missing=""
for p in $PACKAGES; do
    dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -q
    apt-get install -y -q --no-install-recommends $missing
fi
