# Sourced by test.sh and run.sh: installs the Debian packages the build, the site and the tests need when missing.
packages="mono-complete mono-fastcgi-server4 nginx postgresql python3-aiosmtpd libmono-microsoft-web-infrastructure1.0-cil"

install_packages() {
	local missing=""
	for p in $packages; do
		dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
	done
	[ -z "$missing" ] && return 0
	echo "installing:$missing" >&2
	local sudo=""
	[ "$(id -u)" = 0 ] || sudo=sudo
	$sudo apt-get update -qq >/dev/null && DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq --no-install-recommends $missing >/dev/null
}
