#!/usr/bin/env bash
# Builds mdt and serves it at http://127.0.0.1:8080/ with its stand-ins, until stopped.
set -e
cd "$(dirname "$0")"
export MDT_STUB_DIR="${MDT_STUB_DIR:-$PWD/data}"
mkdir -p "$MDT_STUB_DIR"
(cd src/mdt && npm install --no-audit --no-fund >/dev/null)
dotnet build src/mdt -nologo -v q
dotnet build stubs/SqlServer -nologo -v q -o stubs/SqlServer/bin
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap exit INT TERM
dotnet stubs/SqlServer/bin/SqlServer.dll "$MDT_STUB_DIR/MDT.db" src/mdt/App_Data/MDT.sql &
fastcgi-mono-server4 /applications=/:"$PWD/src/mdt" /socket=tcp:127.0.0.1:9000 &
cat > "$MDT_STUB_DIR/nginx.conf" <<CONF
error_log stderr;
pid nginx.pid;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8080;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF
nginx -p "$MDT_STUB_DIR" -c nginx.conf -g 'daemon off;' &
wait -n
