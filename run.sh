#!/usr/bin/env bash
# Builds, starts the e-automate database replacement (data kept in .run/pg between runs) with the portal's
# script loaded, and serves the portal on 127.0.0.1 until stopped.  "./run.sh stop" stops the database.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
. tools/setup.sh
run="$root/.run"
mkdir -p "$run"
chmod 755 "$run"

if [ "${1:-}" = stop ]; then
	stubs/eautomate/db.sh stop "$run/pg"
	exit 0
fi

install_packages
dotnet build einfo.slnx -nologo -v q
stubs/eautomate/db.sh start "$run/pg"
. stubs/eautomate/db.conf
echo "database: $DB_NAME on $DB_HOST:$DB_PORT (user $DB_USER), schemas $DB_SYSTEM and $DB_COMPANY"

if [ ! -f 002_DaltaVikCustomerUI/bin/DaltaVik.CustomerUI.dll ]; then
	echo "the site is not built yet: only the database is running (./run.sh stop stops it)"
	exit 0
fi
