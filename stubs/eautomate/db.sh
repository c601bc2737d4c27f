#!/usr/bin/env bash
# Stand-in for the e-automate SQL Server: a local PostgreSQL cluster in a folder, listening on 127.0.0.1 only.
# One database (DB_NAME) holds each SQL Server catalog as a schema: CoSystem -> cosystem, the company catalog -> its own.
# usage: db.sh start|stop|load <folder>
#   start: creates the cluster when the folder has none (role, database, schemas), starts it, loads the schema
#   load:  (re)loads cosystem.sql, company.sql and the portal's script; tables and rows stay, routines are replaced
#   stop:  stops the cluster
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
. "$here/db.conf"
action=${1:?usage: db.sh start|stop|load <folder>}
mkdir -p "${2:?usage: db.sh start|stop|load <folder>}"
dir=$(cd "$2" && pwd)
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
script="$root/einfo/db/einfoDatabaseScript.sql"
system=$(echo "$DB_SYSTEM" | tr 'A-Z' 'a-z')
company=$(echo "$DB_COMPANY" | tr 'A-Z' 'a-z')

as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
su_psql() { as_pg "$bin/psql" -h "$dir/sock" -p "$DB_PORT" -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
app_psql() { PGPASSWORD="$DB_PASSWORD" "$bin/psql" -h "$DB_HOST" -p "$DB_PORT" -U "$DB_USER" -d "$DB_NAME" -v ON_ERROR_STOP=1 -q "$@"; }

create() {
	[ "$(id -u)" = 0 ] && chown postgres:postgres "$dir"
	echo "$DB_PASSWORD" > "$dir/pw"
	[ "$(id -u)" = 0 ] && chown postgres "$dir/pw"
	as_pg "$bin/initdb" -D "$dir/data" -U postgres -E UTF8 --locale=C.UTF-8 --auth-local=trust --auth-host=scram-sha-256 --pwfile="$dir/pw" >"$dir/initdb.log"
	rm -f "$dir/pw"
}

start() {
	[ -f "$dir/data/PG_VERSION" ] || create
	mkdir -p "$dir/sock"
	[ "$(id -u)" = 0 ] && chown postgres:postgres "$dir/sock"
	if ! as_pg "$bin/pg_ctl" -D "$dir/data" status >/dev/null 2>&1; then
		as_pg "$bin/pg_ctl" -D "$dir/data" -l "$dir/server.log" -w -t 60 \
			-o "-c listen_addresses=$DB_HOST -p $DB_PORT -k $dir/sock -c fsync=off" start >/dev/null
	fi
	if [ -z "$(su_psql -d postgres -tAc "SELECT 1 FROM pg_roles WHERE rolname = '$DB_USER'")" ]; then
		su_psql -d postgres -c "CREATE ROLE $DB_USER LOGIN PASSWORD '$DB_PASSWORD'" -c "CREATE DATABASE $DB_NAME OWNER $DB_USER"
		app_psql -c "CREATE SCHEMA $system" -c "CREATE SCHEMA $company"
	fi
	load
}

load() {
	app_psql -c "DO \$\$DECLARE r record; BEGIN
		FOR r IN SELECT p.oid::regprocedure AS f FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
			WHERE n.nspname IN ('$system', '$company') LOOP
			EXECUTE 'DROP ROUTINE IF EXISTS ' || r.f || ' CASCADE';
		END LOOP; END\$\$"
	app_psql -c "SET search_path TO $system, public" -f "$here/cosystem.sql"
	app_psql -c "SET search_path TO $company, public" -f "$here/company.sql"
	if [ -f "$script" ]; then
		app_psql -c "SET search_path TO $company, public" -f "$script"
		rev=$(sed -n 's/.*\$LastChangedRevision: *\([0-9]*\) *\$.*/\1/p' "$script" | head -n 1)
		app_psql -c "SET search_path TO $company, public" -c "DELETE FROM CoSQLScriptLog WHERE ScriptName = 'einfoSync'" \
			-c "INSERT INTO CoSQLScriptLog (ScriptName, Revision) VALUES ('einfoSync', '$rev')"
	fi
}

stop() {
	[ -f "$dir/data/PG_VERSION" ] && as_pg "$bin/pg_ctl" -D "$dir/data" -m fast -w stop >/dev/null 2>&1 || true
}

"$action"
