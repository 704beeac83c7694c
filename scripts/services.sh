#!/bin/bash
# Starts, on this machine, what EvveLor talks to: Redis on 127.0.0.1:6379, a Samba AD DC (LDAP on
# 127.0.0.1 389 and 636) holding a small sample directory, and the DAS stand-in (stubs/Das) on
# $DAS_PORT. Each starts only when it is not already running. Everything it makes (directory, CA,
# logs, pid files) goes under run/, which git ignores; remove run/samba to provision anew.
# Debian 12, as root; installs missing packages first. Safe to run again.
set -e
cd "$(dirname "$0")/.."
RUN=$PWD/run

# The lab directory. These passwords serve this lab only.
REALM=LAB.LOCAL
DOMAIN=LAB
BASE_DN="DC=lab,DC=local"
ADMIN_USER=Administrator@lab.local
ADMIN_PASS='Lab-Admin-2024!'
USER_PASS='Lab-User-2024!'
SAMBA=$RUN/samba
TLS=$RUN/tls
DAS_PORT=${DAS_PORT:-9011}
DAS_DLL=stubs/Das/bin/Debug/net10.0/Das.dll

scripts/install.sh
mkdir -p "$RUN"

# waits up to 60 s for a command to succeed
wait_for() {
    for _ in $(seq 120); do "$@" >/dev/null 2>&1 && return 0; sleep 0.5; done
    echo "gave up waiting for: $*" >&2; return 1
}
ldap_answers() { ldapsearch -x -LLL -H ldap://127.0.0.1:389 -s base -b "" namingContexts >/dev/null 2>&1; }
alive() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }

# --- Redis ---
if ! redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1; then
    mkdir -p "$RUN/redis"
    redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --dir "$RUN/redis" \
        --pidfile "$RUN/redis/redis.pid" --logfile "$RUN/redis/redis.log"
    wait_for redis-cli -h 127.0.0.1 -p 6379 ping
fi
echo "Redis: 127.0.0.1:6379"

# --- TLS: a lab CA and the LDAP server's certificate signed by it ---
if [ ! -f "$TLS/cert.pem" ]; then
    mkdir -p "$TLS"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Lab CA" \
        -keyout "$TLS/ca-key.pem" -out "$TLS/ca.pem" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=$(hostname)" \
        -keyout "$TLS/key.pem" -out "$TLS/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:localhost,DNS:%s,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' "$(hostname)" > "$TLS/ext.cnf"
    openssl x509 -req -in "$TLS/server.csr" -CA "$TLS/ca.pem" -CAkey "$TLS/ca-key.pem" -CAcreateserial \
        -days 3650 -extfile "$TLS/ext.cnf" -out "$TLS/cert.pem" 2>/dev/null
    chmod 600 "$TLS/key.pem" "$TLS/ca-key.pem"
fi

# --- Samba AD DC: provisioned, and the sample directory added, on first use ---
sample_directory() {
    local H=(-H "$SAMBA/private/sam.ldb" -s "$SAMBA/etc/smb.conf")
    samba-tool domain passwordsettings set --max-pwd-age=0 "${H[@]}" >/dev/null
    samba-tool ou create "OU=Sales" "${H[@]}"
    samba-tool ou create "OU=Europe,OU=Sales" "${H[@]}"
    samba-tool ou create "OU=Engineering" "${H[@]}"
    samba-tool user create alice "$USER_PASS" --userou="OU=Europe,OU=Sales" --given-name=Alice --surname=Martin \
        --mail-address=alice@lab.local --telephone-number="+33 1 40 00 00 01" --physical-delivery-office=Paris \
        --job-title="Account Manager" --department=Sales --company="Lab Ltd" "${H[@]}"
    samba-tool user create bob "$USER_PASS" --userou="OU=Sales" --given-name=Bob --surname=Stone \
        --mail-address=bob@lab.local --physical-delivery-office=London --job-title="Sales Director" \
        --department=Sales --company="Lab Ltd" "${H[@]}"
    samba-tool user create erin "$USER_PASS" --userou="OU=Engineering" --given-name=Erin --surname=Hale \
        --mail-address=erin@lab.local --department=Engineering "${H[@]}"
    samba-tool user create carol "$USER_PASS" --given-name=Carol --surname=White --mail-address=carol@lab.local "${H[@]}"
    samba-tool user create dave "$USER_PASS" --userou="OU=Sales" --given-name=Dave --surname=Black "${H[@]}"
    samba-tool user disable dave "${H[@]}"
    samba-tool group add "Europe Staff" --groupou="OU=Europe,OU=Sales" "${H[@]}"
    samba-tool group add "Sales Staff" --groupou="OU=Sales" "${H[@]}"
    samba-tool group add Newsletter --group-type=Distribution "${H[@]}"
    samba-tool group addmembers "Europe Staff" alice "${H[@]}"
    samba-tool group addmembers "Sales Staff" alice,bob,"Europe Staff" "${H[@]}"
    samba-tool group addmembers Newsletter bob,carol "${H[@]}"
    samba-tool computer create WS01 --computerou="OU=Europe,OU=Sales" --prepare-oldjoin "${H[@]}"
    samba-tool computer create MAC01 --computerou="OU=Sales" --prepare-oldjoin "${H[@]}"
    # attributes samba-tool does not set
    ldbmodify -H "$SAMBA/private/sam.ldb" <<EOF
dn: CN=Alice Martin,OU=Europe,OU=Sales,$BASE_DN
changetype: modify
replace: l
l: Paris
-
replace: c
c: FR
-
replace: manager
manager: CN=Bob Stone,OU=Sales,$BASE_DN
-
replace: employeeID
employeeID: E1001

dn: CN=WS01,OU=Europe,OU=Sales,$BASE_DN
changetype: modify
replace: operatingSystem
operatingSystem: Windows 10 Pro
-
replace: operatingSystemVersion
operatingSystemVersion: 10.0 (19045)
-
replace: dNSHostName
dNSHostName: ws01.lab.local
-
replace: physicalDeliveryOfficeName
physicalDeliveryOfficeName: Paris
-
replace: managedBy
managedBy: CN=Alice Martin,OU=Europe,OU=Sales,$BASE_DN

dn: CN=MAC01,OU=Sales,$BASE_DN
changetype: modify
replace: operatingSystem
operatingSystem: Mac OS X
-
replace: operatingSystemVersion
operatingSystemVersion: 10.15
-
replace: dNSHostName
dNSHostName: mac01.lab.local
-
replace: physicalDeliveryOfficeName
physicalDeliveryOfficeName: London
-
replace: managedBy
managedBy: CN=Bob Stone,OU=Sales,$BASE_DN
EOF
}

if [ ! -f "$SAMBA/sample-added" ]; then
    rm -rf "$SAMBA"
    samba-tool domain provision --realm=$REALM --domain=$DOMAIN --adminpass="$ADMIN_PASS" --server-role=dc \
        --dns-backend=NONE --targetdir="$SAMBA" --option="interfaces=lo" --option="bind interfaces only=yes" \
        > "$RUN/samba-provision.log" 2>&1 || { cat "$RUN/samba-provision.log"; exit 1; }
    sample_directory > "$RUN/samba-sample.log" 2>&1 || { cat "$RUN/samba-sample.log"; exit 1; }
    touch "$SAMBA/sample-added"
fi
if ! alive "$SAMBA/samba.pid"; then
    if ldap_answers; then
        echo "Port 389 is held by another LDAP server (another work tree's samba?): stop it first." >&2; exit 1
    fi
    samba -D -s "$SAMBA/etc/smb.conf" --option="server services=ldap" --option="ldap server require strong auth=no" \
        --option="pid directory=$SAMBA" --option="log file=$SAMBA/samba.log" \
        --option="tls keyfile=$TLS/key.pem" --option="tls certfile=$TLS/cert.pem" --option="tls cafile=$TLS/ca.pem"
    wait_for ldap_answers
fi
echo "Samba AD: ldap://127.0.0.1:389 and ldaps://127.0.0.1:636, base $BASE_DN, $ADMIN_USER, CA $TLS/ca.pem"

# --- DAS stand-in (built by dotnet build Program.sln) ---
das_answers() { bash -c "exec 3<>/dev/tcp/127.0.0.1/$DAS_PORT" 2>/dev/null; }
if ! alive "$RUN/das.pid" || ! das_answers; then
    ! alive "$RUN/das.pid" || kill "$(cat "$RUN/das.pid")"   # running on another port
    [ -f "$DAS_DLL" ] || dotnet build Program.sln
    setsid nohup dotnet "$DAS_DLL" "$DAS_PORT" > "$RUN/das.log" 2>&1 < /dev/null &
    echo $! > "$RUN/das.pid"
    wait_for das_answers
fi
echo "DAS stand-in: 127.0.0.1:$DAS_PORT (log $RUN/das.log)"

# --- Databases (SQL Server stand-in): added with that stand-in; daemon_ports' WELNEVIK_DAS row
# takes $DAS_PORT, the ldap row 127.0.0.1, $BASE_DN, $ADMIN_USER / $ADMIN_PASS and cert_file $TLS/ca.pem.
# Made only when missing, beside EvveLor.dll: FCEMS/WELNEVIK.db (site "root") and FCEMS/WELNEVIK_root.db
# (one ldap row, over ldaps); remove them to make them anew.
EVVELOR_BIN=EvveLor/bin/Debug/net10.0
DB=$EVVELOR_BIN/FCEMS
mkdir -p "$DB"
if [ ! -f "$DB/WELNEVIK.db" ]; then
    sqlite3 "$DB/WELNEVIK.db.new" <<EOF2
.read stubs/SqlServer/schema.sql
.parameter set @das_port $DAS_PORT
INSERT INTO vdom (name) VALUES ('root');
INSERT INTO daemon_ports (name, port) VALUES ('WELNEVIK_DAS', @das_port);
INSERT INTO logsource (source_id, level) VALUES (2, 'Info');
EOF2
    mv "$DB/WELNEVIK.db.new" "$DB/WELNEVIK.db"
fi
if [ ! -f "$DB/WELNEVIK_root.db" ]; then
    sqlite3 "$DB/WELNEVIK_root.db.new" <<EOF2
.read stubs/SqlServer/schema.sql
.parameter set @basedn "'$BASE_DN'"
.parameter set @user "'$ADMIN_USER'"
.parameter set @pass "'$ADMIN_PASS'"
.parameter set @ca "'$TLS/ca.pem'"
INSERT INTO ldap (host, port, basedn, user, pass, protocol, cert_file, sync_mins)
    VALUES ('127.0.0.1', 636, @basedn, @user, @pass, 'ldaps', readfile(@ca), 60);
INSERT INTO email_alert_types (type, enabled) VALUES ('domain_sync_failure', 1);
INSERT INTO logsource (source_id, level) VALUES (2, 'Info');
EOF2
    mv "$DB/WELNEVIK_root.db.new" "$DB/WELNEVIK_root.db"
fi
echo "Databases: $DB/WELNEVIK.db (site root, DAS port $DAS_PORT), $DB/WELNEVIK_root.db (ldaps://127.0.0.1:636)"
