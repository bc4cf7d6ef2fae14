#!/bin/bash
# Site host (example): serves the solution's SharePoint application pages with Mono's ASP.NET
# (fastcgi-mono-server4 behind nginx) on 127.0.0.1, over the stand-in farm of a farm file.
#
#   sitehost.sh start PORT FARMFILE [SITEDIR]   builds SITEDIR and serves it on 127.0.0.1:PORT
#   sitehost.sh stop [SITEDIR]                  stops the processes started for SITEDIR (by their pid files)
#
# SITEDIR defaults to SiteHost/site beside this script. The assemblies come from building its project,
# or from the folder named by SITEHOST_BIN. The farm file's folder is copied to SITEDIR/farm at each start and
# the host works on that copy (the stand-in writes saved files and farm changes back to disk).
set -e
HERE="$(cd "$(dirname "$0")" && pwd)"
PROJECT="$(cd "$HERE/.." && pwd)"

stop() {
	local site="$1"
	for name in nginx fastcgi; do
		if [ -f "$site/$name.pid" ]; then
			kill "$(cat "$site/$name.pid")" 2>/dev/null || true
			rm -f "$site/$name.pid"
		fi
	done
}

case "$1" in
start)
	PORT="$2"
	FARM="$(cd "$(dirname "$3")" && pwd)/$(basename "$3")"
	SITE="${4:-$HERE/site}"
	[ -n "$PORT" ] && [ -f "$FARM" ] || { echo "usage: $0 start PORT FARMFILE [SITEDIR]" >&2; exit 2; }
	mkdir -p "$SITE"
	SITE="$(cd "$SITE" && pwd)"
	stop "$SITE"

	BIN="$SITEHOST_BIN"
	if [ -z "$BIN" ]; then
		dotnet build "$PROJECT/Tordatia.SharePoint.PDFEditorPro.csproj" -nologo -v q >&2
		BIN="$PROJECT/bin/Debug/net48"
	fi

	# A fresh copy of the farm (without the site folder, should it lie inside the farm's folder)
	rm -rf "$SITE/farm"
	mkdir -p "$SITE/farm"
	find "$(dirname "$FARM")" -mindepth 1 -maxdepth 1 ! -path "$SITE" -exec cp -r {} "$SITE/farm/" \;
	FARM="$SITE/farm/$(basename "$FARM")"

	# The site folder: the pages under /_layouts/15/Tordatia of each site collection's path, and each document
	# library's files at its URL (as SharePoint serves them); global resources, bin, web.config.
	# (The farm file is read line by line: one tag a line.)
	mkdir -p "$SITE/App_GlobalResources" "$SITE/bin" "$SITE/run/tmp"
	awk 'function attr(s, n) { return match(s, " " n "=\"[^\"]*\"") ? substr(s, RSTART + length(n) + 3, RLENGTH - length(n) - 4) : "" }
		/<Site[ >]/ { u = attr($0, "url"); sub(/^[a-z]*:\/\/[^\/]*/, "", u); print "site\t" u }
		/<Web[ >]/ { web[++depth] = attr($0, "url") }
		/<\/Web>/ { depth-- }
		/<List[ >]/ { if (attr($0, "folder") != "") print "list\t" web[depth] "/" attr($0, "url") "\t" attr($0, "folder") }' "$FARM" |
	while IFS=$'\t' read -r kind path folder; do
		if [ "$kind" = site ]; then
			mkdir -p "$SITE/$path/_layouts/15/Tordatia"
			cp "$PROJECT"/TEMPLATE/LAYOUTS/Tordatia/*.aspx "$SITE/$path/_layouts/15/Tordatia/"
		else
			mkdir -p "$(dirname "$SITE/$path")" "$SITE/farm/$folder"
			ln -sfn "$SITE/farm/$folder" "$SITE/$path"
		fi
	done
	cp "$PROJECT"/Resources/*.resx "$SITE/App_GlobalResources/"
	cp "$BIN/Tordatia.SharePoint.PDFEditorPro.dll" "$BIN/Microsoft.SharePoint.dll" "$SITE/bin/"
	cat > "$SITE/web.config" <<EOF
<?xml version="1.0"?>
<configuration>
  <appSettings>
    <add key="FarmFile" value="$FARM" />
  </appSettings>
  <system.web>
    <compilation debug="true" targetFramework="4.5" />
    <customErrors mode="Off" />
    <httpRuntime maxRequestLength="65536" />
    <pages validateRequest="false" />
  </system.web>
</configuration>
EOF
	cat > "$SITE/run/nginx.conf" <<EOF
$( [ "$(id -u)" = 0 ] && echo "user root;" )
worker_processes 1;
daemon off;
pid $SITE/run/nginx.master.pid;
error_log $SITE/run/nginx.error.log;
events { worker_connections 64; }
http {
  access_log $SITE/run/nginx.access.log;
  client_body_temp_path $SITE/run/tmp;
  fastcgi_temp_path $SITE/run/tmp;
  client_max_body_size 64m;
  server {
    listen 127.0.0.1:$PORT;
    root $SITE;
    location / {
      fastcgi_pass unix:$SITE/run/fastcgi.sock;
      fastcgi_param QUERY_STRING \$query_string;
      fastcgi_param REQUEST_METHOD \$request_method;
      fastcgi_param CONTENT_TYPE \$content_type;
      fastcgi_param CONTENT_LENGTH \$content_length;
      fastcgi_param SCRIPT_NAME \$fastcgi_script_name;
      fastcgi_param REQUEST_URI \$request_uri;
      fastcgi_param DOCUMENT_URI \$document_uri;
      fastcgi_param DOCUMENT_ROOT \$document_root;
      fastcgi_param SERVER_PROTOCOL \$server_protocol;
      fastcgi_param GATEWAY_INTERFACE CGI/1.1;
      fastcgi_param SERVER_SOFTWARE nginx;
      fastcgi_param REMOTE_ADDR \$remote_addr;
      fastcgi_param REMOTE_PORT \$remote_port;
      fastcgi_param SERVER_ADDR \$server_addr;
      fastcgi_param SERVER_PORT \$server_port;
      fastcgi_param SERVER_NAME \$server_name;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
EOF
	rm -f "$SITE/run/fastcgi.sock"
	mkdir -p "$SITE/run/eventlog"
	export MONO_EVENTLOG_TYPE="local:$SITE/run/eventlog"
	# "/path" is a relative URL, as on .NET (not a file URI)
	export MONO_URI_DOTNETRELATIVEORABSOLUTE=true
	nohup fastcgi-mono-server4 --applications="/:$SITE" --socket=unix --filename="$SITE/run/fastcgi.sock" \
		--logfile="$SITE/run/fastcgi.log" > "$SITE/run/fastcgi.out" 2>&1 < /dev/null &
	echo $! > "$SITE/fastcgi.pid"
	nohup nginx -c "$SITE/run/nginx.conf" -p "$SITE/run" > "$SITE/run/nginx.out" 2>&1 < /dev/null &
	echo $! > "$SITE/nginx.pid"

	# Ready when ASP.NET answers a page (the first request compiles the site)
	for i in $(seq 1 120); do
		code="$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$PORT/_layouts/15/Tordatia/LicenseManager.aspx" || true)"
		if [ "$code" != "000" ] && [ "$code" != "502" ]; then
			echo "site host: http://127.0.0.1:$PORT/_layouts/15/Tordatia/ (site $SITE, farm $FARM)"
			exit 0
		fi
		sleep 1
	done
	echo "site host did not answer; see $SITE/run" >&2
	stop "$SITE"
	exit 1
	;;
stop)
	SITE="${2:-$HERE/site}"
	stop "$SITE"
	;;
*)
	echo "usage: $0 start PORT FARMFILE [SITEDIR] | stop [SITEDIR]" >&2
	exit 2
	;;
esac
