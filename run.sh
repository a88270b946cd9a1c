#!/usr/bin/env bash
# FeederAnalysis: "./run.sh test" installs what is missing, loads a test database and runs the tests;
# "./run.sh start" serves the program on http://127.0.0.1:8080/ against the database of config.xml.
set -euo pipefail
cd "$(dirname "$0")"

install_packages() {
    local need=()
    for p in mono-devel mono-fastcgi-server4 nginx-light postgresql libmono-i18n-cjk4.0-cil; do
        dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
    done
    if [ ${#need[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
    fi
}

# start PostgreSQL, make the role feeder and the database $1 (afresh when $2 is "fresh") with the schema
database() {
    local version cluster
    read -r version cluster _ < <(pg_lsclusters -h | head -n 1)
    pg_ctlcluster "$version" "$cluster" start >/dev/null 2>&1 || true
    su postgres -c "psql -q -v ON_ERROR_STOP=1" <<SQL
do \$\$ begin
    if not exists (select from pg_roles where rolname = 'feeder') then
        create role feeder login password 'feeder';
    end if;
end \$\$;
$( [ "${2:-}" = fresh ] && echo "drop database if exists $1;" )
select 'create database $1 owner feeder' where not exists (select from pg_database where datname = '$1') \gexec
SQL
    if ! PGPASSWORD=feeder psql -h localhost -U feeder -d "$1" -tAc "select 1 from pg_tables where tablename = 'connectivity'" | grep -q 1; then
        PGPASSWORD=feeder psql -h localhost -U feeder -d "$1" -q -v ON_ERROR_STOP=1 -f sql/schema.sql
    fi
}

case "${1:-}" in
test)
    install_packages
    database feeder_test fresh
    dotnet test tests/FeederAnalysis.Tests.csproj
    ;;
start)
    install_packages
    database feeder
    dotnet build FeederAnalysis.csproj -v q
    mkdir -p obj/host
    cat > obj/host/nginx.conf <<CONF
pid $PWD/obj/host/nginx.pid;
daemon off;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8080;
        root $PWD;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9123;
        }
    }
}
CONF
    nginx -e stderr -p "$PWD/obj/host" -c "$PWD/obj/host/nginx.conf" &
    trap 'kill $(jobs -p) 2>/dev/null' EXIT
    root=$PWD
    cd obj/host # the working folder, where FeederEstimation writes its files
    fastcgi-mono-server4 /applications=/:"$root"/ /socket=tcp:127.0.0.1:9123
    ;;
*)
    echo "usage: $0 test|start" >&2
    exit 2
    ;;
esac
