#!/usr/bin/env bash
# Compila todo y corre todas las pruebas. Necesita el .NET SDK 10 y PostgreSQL de Debian,
# y se ejecuta como root (o con sudo): arranca el cluster y crea el rol "sa" que usan el
# stand-in de SQL Server y las pruebas del colector.
set -euo pipefail
cd "$(dirname "$0")"

version=$(ls /usr/lib/postgresql | sort -V | tail -1)
pg_lsclusters -h | grep -q . || pg_createcluster "$version" main
pg_lsclusters -h | awk '{print $1, $2}' | while read -r v c; do pg_ctlcluster "$v" "$c" start &>/dev/null || true; done
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = 'sa'\"" | grep -q 1 ||
  su postgres -c "psql -qc \"CREATE ROLE sa LOGIN SUPERUSER PASSWORD 'Clave.Prueba1'\""

dotnet build TorvoRia.slnx
dotnet test TorvoRia.slnx --no-build
