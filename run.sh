#!/usr/bin/env bash
# Builds, starts the e-automate database replacement (data kept in .run/pg between runs) with the portal's
# script loaded, and serves the portal on 127.0.0.1 until stopped.  "./run.sh stop" stops the database
# and the payment and e-agent stand-ins.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
. tools/setup.sh
run="$root/.run"
mkdir -p "$run"
chmod 755 "$run"

if [ "${1:-}" = stop ]; then
	stubs/eautomate/db.sh stop "$run/pg"
	python3 stubs/payments/payments.py stop "$run/payments"
	python3 stubs/eautomate/agent.py stop "$run/agent"
	exit 0
fi

install_packages
dotnet build einfo.slnx -nologo -v q
stubs/eautomate/db.sh start "$run/pg"
. stubs/eautomate/db.conf
echo "database: $DB_NAME on $DB_HOST:$DB_PORT (user $DB_USER), schemas $DB_SYSTEM and $DB_COMPANY"
python3 stubs/payments/payments.py start "$run/payments"
python3 stubs/eautomate/agent.py start "$run/agent"

if [ ! -f DaltaVik.CustomerUI/bin/DaltaVik.CustomerUI.dll ]; then
	echo "the site is not built yet: only the database is running (./run.sh stop stops it)"
	exit 0
fi

# The portal: fastcgi-mono-server4 (with its own TMPDIR for the compiled views) behind nginx on 127.0.0.1.
port=${PORTAL_PORT:-8080}
fcgi_port=$((port + 1))
site="$root/DaltaVik.CustomerUI"
web="$run/web"
mkdir -p "$web/aspnet-tmp"
cat > "$web/nginx.conf" <<EOF
worker_processes 1;
$([ "$(id -u)" = 0 ] && echo "user root;")
pid $web/nginx.pid;
error_log $web/nginx-error.log;
events { worker_connections 64; }
http {
	access_log $web/nginx-access.log;
	client_body_temp_path $web/body;
	proxy_temp_path $web/proxy;
	fastcgi_temp_path $web/fastcgi;
	uwsgi_temp_path $web/uwsgi;
	scgi_temp_path $web/scgi;
	server {
		listen 127.0.0.1:$port;
		root $site;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_pass 127.0.0.1:$fcgi_port;
		}
	}
}
EOF
TMPDIR="$web/aspnet-tmp" fastcgi-mono-server4 --applications=/:"$site" --socket=tcp:127.0.0.1:$fcgi_port \
	--printlog --loglevels=Standard >"$web/fastcgi.log" 2>&1 &
fcgi=$!
nginx -c "$web/nginx.conf" -g 'daemon on;'
stop_site() { kill "$(cat "$web/nginx.pid")" "$fcgi" 2>/dev/null || true; }
trap stop_site EXIT
trap 'exit 0' INT TERM
for _ in $(seq 60); do
	case $(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/Probe/Application") in
	000 | 502 | 503 | 504) sleep 1 ;;
	*) break ;;
	esac
done
echo "the portal: http://127.0.0.1:$port/ (Ctrl-C stops it and nginx; ./run.sh stop stops the database and the payment stand-in)"
wait "$fcgi"
