#!/bin/bash
# The CRM's database tests: starts MariaDB if it is not running, makes the databases and the user
# of crm/App.config's connection strings anew (dropping what was there), loads crm/schema.sql,
# builds crm/tests and runs them under Mono, with the stand-in update and photo servers (stubs/crm/crm_servers.py)
# on App.config's addresses. Installs the apt packages mariadb-server, mono-complete and python3 if missing.
set -euo pipefail
cd "$(dirname "$0")/../.."
out="${CRM_TESTS_OUT:-crm/tests/bin}"

# value KEY NAME: the KEY= part of connection string NAME in crm/App.config.
value() { sed -n "s/.*name=\"$2\" connectionString=\"\([^\"]*\)\".*/\1/p" crm/App.config | tr ';' '\n' | sed -n "s/^$1=//p"; }
db=$(value Database CrmQuaratra); tdb=$(value Database Zernovoz); user=$(value Uid CrmQuaratra); pass=$(value Pwd CrmQuaratra)

for tool in mariadb-admin:mariadb-server mono:mono-complete python3:python3; do
    command -v "${tool%%:*}" >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${tool##*:}" >/dev/null; }
done
if ! mariadb-admin ping >/dev/null 2>&1; then
    service mariadb start >/dev/null 2>&1 || (mysqld_safe >/dev/null 2>&1 &)
    for _ in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -uroot <<SQL
DROP DATABASE IF EXISTS \`$db\`; DROP DATABASE IF EXISTS \`$tdb\`; CREATE DATABASE \`$db\` DEFAULT CHARSET utf8mb4;
CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$pass'; CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED BY '$pass';
GRANT ALL ON \`$db\`.* TO '$user'@'localhost', '$user'@'127.0.0.1'; GRANT ALL ON \`$tdb\`.* TO '$user'@'localhost', '$user'@'127.0.0.1';
SQL
mariadb -uroot "$db" < crm/schema.sql

dotnet build crm/tests/CrmTests.csproj -o "$out" -nologo -v q
python3 stubs/crm/crm_servers.py --photos "$out/photos" >"$out/crm_servers.log" 2>&1 &
srv=$!; trap 'kill $srv 2>/dev/null || true' EXIT
for _ in $(seq 50); do (: </dev/tcp/127.0.0.1/80) 2>/dev/null && break; sleep 0.2; done
mono "$out/CrmTests.exe"
