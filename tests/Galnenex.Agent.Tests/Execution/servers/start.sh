#!/usr/bin/env bash
# Starts the servers the Execution tests talk to, all on 127.0.0.1 (run as root, after the packages
# postgresql, dovecot-imapd and python3-aiosmtpd are installed):
#   IMAP  127.0.0.1:10143 (dovecot, STARTTLS; user robot, password robot-secret)
#   SMTP  127.0.0.1:2525  (aiosmtpd, no login; delivers into robot's mailbox, so a sent mail can be read back)
#   PostgreSQL 127.0.0.1:55432 (user galnenex, password galnenex, database galnenex)
# The TLS certificate is made here for 127.0.0.1 and added to the machine's trusted roots, as a company would
# trust its own mail server's certificate: the mail command checks certificates and offers no way around it.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
ROOT=${GALNENEX_TEST_SERVERS:-/tmp/galnenex-test-servers}
mkdir -p "$ROOT"/{run,state,home/robot/Maildir/{new,cur,tmp}}

# TLS: one self-signed certificate for 127.0.0.1 and localhost, trusted system-wide.
if [ ! -f "$ROOT/tls.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=127.0.0.1" \
        -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$ROOT/tls.key" -out "$ROOT/tls.crt" 2>/dev/null
    cp "$ROOT/tls.crt" /usr/local/share/ca-certificates/galnenex-test-servers.crt
    update-ca-certificates >/dev/null 2>&1
fi

# IMAP
sed "s#@ROOT@#$ROOT#g" "$here/dovecot.conf" > "$ROOT/dovecot.conf"
cp "$here/users.passwd" "$ROOT/users.passwd"
chown -R dovenull:dovenull "$ROOT/home"
if ! (exec 3<>/dev/tcp/127.0.0.1/10143) 2>/dev/null; then
    dovecot -c "$ROOT/dovecot.conf"
fi

# SMTP: delivers into robot's Maildir, running as the mailbox's owner.
if ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
    runuser -u dovenull -- /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 \
        -c aiosmtpd.handlers.Mailbox "$ROOT/home/robot/Maildir" >"$ROOT/smtp.log" 2>&1 &
fi

# PostgreSQL: a cluster of its own on port 55432.
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
if [ ! -d "$ROOT/pg" ]; then
    install -d -o postgres "$ROOT/pg"
    echo galnenex-admin > "$ROOT/pg.pw" && chown postgres "$ROOT/pg.pw"
    runuser -u postgres -- "$pgbin/initdb" -D "$ROOT/pg" -A scram-sha-256 -U postgres --pwfile="$ROOT/pg.pw" >/dev/null
fi
if ! runuser -u postgres -- "$pgbin/pg_ctl" -D "$ROOT/pg" status >/dev/null 2>&1; then
    runuser -u postgres -- "$pgbin/pg_ctl" -D "$ROOT/pg" -l "$ROOT/pg/server.log" -w \
        -o "-p 55432 -c listen_addresses=127.0.0.1 -k $ROOT/pg" start >/dev/null
    PGPASSWORD=galnenex-admin psql -h 127.0.0.1 -p 55432 -U postgres -q -v ON_ERROR_STOP=0 \
        -c "create user galnenex password 'galnenex'" -c "create database galnenex owner galnenex" 2>/dev/null || true
fi

# Wait until every port answers.
for port in 10143 2525 55432; do
    for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
