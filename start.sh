#!/usr/bin/env bash
# Builds the service and serves it on http://127.0.0.1:$PORT/IASWS.asmx (PORT 8080 by default):
# fastcgi-mono-server4 behind nginx, both bound to 127.0.0.1, until stopped (Ctrl+C).
# The database, site/App_Data/IASWS.db, is created from db/schema.sql when missing.
set -eu
cd "$(dirname "$0")"
top=$(pwd)
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}

dotnet build src/IASWS.csproj -nologo -v q
dotnet build stubs/SqlServerStandIn.csproj -nologo -v q
mkdir -p site/bin site/App_Data site/logs .run
cp src/bin/Debug/net48/IASWS.dll stubs/bin/Debug/net48/SqlServerStandIn.dll site/bin/
[ -f site/App_Data/IASWS.db ] || sqlite3 site/App_Data/IASWS.db < db/schema.sql

cat > .run/nginx.conf <<CONF
worker_processes 1;
daemon off;
pid $top/.run/nginx.pid;
error_log $top/.run/nginx-error.log;
events { worker_connections 64; }
http {
    access_log $top/.run/nginx-access.log;
    client_body_temp_path $top/.run/body;
    fastcgi_temp_path $top/.run/fastcgi;
    proxy_temp_path $top/.run/proxy;
    uwsgi_temp_path $top/.run/uwsgi;
    scgi_temp_path $top/.run/scgi;
    server {
        listen 127.0.0.1:$PORT;
        root $top/site;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF

cd site
fastcgi-mono-server4 /applications=/:"$top/site"/ /socket=tcp:127.0.0.1:$FCGI_PORT > "$top/.run/fastcgi.log" 2>&1 &
mono_pid=$!
trap 'kill $mono_pid 2>/dev/null' EXIT INT TERM
echo "IASWS: http://127.0.0.1:$PORT/IASWS.asmx (WSDL: http://127.0.0.1:$PORT/IASWS.asmx?WSDL)"
nginx -c "$top/.run/nginx.conf"
