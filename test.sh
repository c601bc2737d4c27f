#!/usr/bin/env bash
# Installs what is missing, builds everything, starts a throwaway PostgreSQL with the schema, runs all tests
# under mono and prints "N passed, N failed" last. Exits non-zero on any failure or build error.
set -uo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
. tools/setup.sh

work=$(mktemp -d)
chmod 755 "$work"
cleanup() { python3 stubs/payments/payments.py stop "$work/payments"; python3 stubs/eautomate/agent.py stop "$work/agent"; stubs/eautomate/db.sh stop "$work/pg" || true; rm -rf "$work"; }
trap cleanup EXIT
result() { echo "$1 passed, $2 failed"; exit "$3"; }

install_packages
. stubs/eautomate/db.conf
if (exec 3<>"/dev/tcp/$DB_HOST/$DB_PORT") 2>/dev/null; then
	echo "port $DB_PORT on $DB_HOST is in use (is ./run.sh running?); stop it first" >&2
	result 0 1 1
fi

dotnet build einfo.slnx -nologo -v q || result 0 1 1
stubs/eautomate/db.sh start "$work/pg" || result 0 1 1
python3 stubs/payments/payments.py start "$work/payments" || result 0 1 1
python3 stubs/eautomate/agent.py start "$work/agent" || result 0 1 1

runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
mono "$runner" tests/bin/Debug/net48/Tests.dll -xml "$work/xunit.xml" -noshadow -nologo "$@"
rc=$?
[ -s "$work/xunit.xml" ] || result 0 1 1
read -r passed failed <<<"$(python3 - "$work/xunit.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
p = f = 0
for a in ET.parse(sys.argv[1]).getroot().iter("assembly"):
    p += int(a.get("passed", 0)); f += int(a.get("failed", 0)) + int(a.get("errors", 0))
print(p, f)
PY
)"
[ "$rc" = 0 ] && [ "$failed" = 0 ] && result "$passed" 0 0
result "$passed" "$failed" 1
