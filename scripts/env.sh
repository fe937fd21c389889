# Shared settings of the scripts: folders and ports (everything on 127.0.0.1).
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
RUN="$ROOT/.run"
PG_PORT=54329
PG_BIN=/usr/lib/postgresql/15/bin
SQLSERVER_DLL="$ROOT/stubs/sqlserver/bin/out/sqlserver.dll"
SERVICES_DLL="$ROOT/stubs/services/bin/out/services.dll"
export PG_CONNECTION="Host=127.0.0.1;Port=$PG_PORT;Username=postgres;Pooling=true"
# Runs a T-SQL file (split on GO lines, as sqlcmd does) into a named database through the stand-in.
run_sql() { dotnet "$SQLSERVER_DLL" load "$1" "$2"; }
