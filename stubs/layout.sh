#!/usr/bin/env bash
# Lays out an install folder for running the agent here: the built agent in <root>/Agent and the
# stand-ins of the programs it starts beside it, where the agent's process definitions look.
# Usage: stubs/layout.sh <root>   (run again over an existing root to refresh it)
set -euo pipefail
[ $# -eq 1 ] || { echo "usage: $0 <root>" >&2; exit 2; }
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
root=$(cd "$1" && pwd)
obj=$(mktemp -d)
trap 'rm -rf "$obj"' EXIT

dotnet build "$stubs/../002_Agent/Agent.csproj" -nologo -v q -o "$root/Agent"
dotnet build "$stubs/StandIns/StandIns.csproj" -nologo -v q -o "$obj"

for exe in Vault/vault Server/Server DevBot/DevBot OCR/OCR Studio/Studio Setup; do
    mkdir -p "$(dirname "$root/$exe")"
    cp "$obj/StandIns.exe" "$root/$exe.exe"
done
cat > "$root/Vault/config.hcl" <<'HCL'
listener "tcp" { address = "127.0.0.1:8200" }
unseal_key = "VAULT_UNSEAL_KEY_PLACEHOLDER"
HCL
mkdir -p "$root/Postgres/bin"
cp "$stubs/pg_ctl" "$root/Postgres/bin/pg_ctl.exe"
chmod 755 "$root/Postgres/bin/pg_ctl.exe"

# PostgreSQL runs as user postgres, which must reach <root> and own the cluster.
data=$root/data/postgresql
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
chmod 755 "$root"
mkdir -p "$data"
chmod 755 "$root/data"
chmod 700 "$data"
[ "$(id -u)" = 0 ] && chown postgres:postgres "$data"
if [ ! -f "$data/PG_VERSION" ]; then
    as_postgres test -w "$data" || { echo "layout: user postgres cannot reach $data" >&2; exit 1; }
    pg=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
    as_postgres "$pg/initdb" -D "$data" -A trust -U postgres > /dev/null
    printf "port = 5442\nlisten_addresses = 'localhost'\nunix_socket_directories = '/tmp'\n" >> "$data/postgresql.conf"
fi
echo "layout: $root"
