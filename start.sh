#!/usr/bin/env bash
# Builds the pages, lays out a web root as SharePoint serves them (the SharePoint stand-in of stubs/ as host)
# and serves it on 127.0.0.1:PORT with mono-fastcgi-server4 behind nginx until stopped.
# Usage: ./start.sh [PORT]   (8080 by default; RUN=folder for the run's files, ./run by default)
set -e
cd "$(dirname "$0")"
PORT=${1:-8080}
RUN=$(realpath -m "${RUN:-run}")
WWW=$RUN/www
dotnet build src -nologo -v q >&2
mkdir -p "$WWW/bin" "$WWW/_layouts/BulkListActions" "$RUN/temp"
cp src/bin/Debug/net48/*.dll "$WWW/bin/"
cp src/*.aspx "$WWW/_layouts/BulkListActions/"
cp src/ListItemSelection.js /usr/share/javascript/jquery/jquery.js "$WWW/_layouts/"
cp stubs/ListView.aspx "$WWW/"
sed "s/:8080/:$PORT/" stubs/web.config > "$WWW/web.config"
[ -f "$RUN/site.xml" ] || cp stubs/site.xml "$RUN/site.xml"
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx.log;
events {}
http {
    access_log off;
    client_body_temp_path $RUN/temp/body;
    fastcgi_temp_path $RUN/temp/fastcgi;
    proxy_temp_path $RUN/temp/proxy;
    uwsgi_temp_path $RUN/temp/uwsgi;
    scgi_temp_path $RUN/temp/scgi;
    server {
        listen 127.0.0.1:$PORT;
        location / {
            root $WWW;
            fastcgi_pass 127.0.0.1:$((PORT + 1000));
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap 'exit' TERM INT
fastcgi-mono-server4 /applications=/:"$WWW/" /socket=tcp:127.0.0.1:$((PORT + 1000)) &
nginx -c "$RUN/nginx.conf" &
SITE=http://127.0.0.1:$PORT
echo "Site file: $RUN/site.xml"
echo "Update metadata: $SITE/_layouts/BulkListActions/MetadataUpdate.aspx?meta=Title+AssignedTo+DueDate&IDs=00000000-0000-0000-0000-0000000000d1_00000000-0000-0000-0000-0000000000d2&ListID=00000000-0000-0000-0000-0000000000b4&referrer=$SITE"
echo "Move: $SITE/_layouts/BulkListActions/Move.aspx?IDs=00000000-0000-0000-0000-0000000000c1_00000000-0000-0000-0000-0000000000c3&ListID=00000000-0000-0000-0000-0000000000b1&referrer=$SITE"
echo "List view example: $SITE/ListView.aspx"
wait
