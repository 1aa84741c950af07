#!/usr/bin/env bash
# Stand-in de Internet para los servicios: compila la solución (con acceso al registro de paquetes), arranca
# stubs/StandIn y ejecuta CMD con HTTPS_PROXY/HTTP_PROXY hacia él, SSL_CERT_FILE = certificados del sistema + la
# CA del stand-in, NO_PROXY=localhost,127.0.0.1 y un HOME nuevo. Devuelve el código de salida de CMD.
# SUPABASE_SERVICE_ROLE_KEY vale "standin-service-role" (el stand-in de Supabase la trata como service role).
# Uso: bash stubs/with-standins.sh CMD [ARGS...]
set -u
root="$(cd "$(dirname "$0")/.." && pwd)"
[ $# -gt 0 ] || { echo "uso: $0 CMD [ARGS...]" >&2; exit 2; }

# 1) Antes de poner el proxy: la restauración necesita el registro de paquetes. NuGet sigue con la configuración,
#    la caché y los paquetes del HOME de siempre (DOTNET_CLI_HOME), así la restauración dentro de CMD no cambia nada.
export DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages/}" NuGetAudit=false
dotnet build "$root/CYSAREN.sln" -nologo -v q || exit $?
dotnet build "$root/stubs/StandIn/StandIn.csproj" -nologo -v q || exit $?

# 2) Arranque del stand-in; espera al fichero de puerto (se escribe tras la CA).
work="$(mktemp -d)"
export SUPABASE_SERVICE_ROLE_KEY="standin-service-role"
dotnet "$root/stubs/StandIn/bin/Debug/net10.0/StandIn.dll" --ca-file "$work/ca.pem" --port-file "$work/port" \
    >"$work/standin.log" 2>&1 &
standin=$!
cleanup() { kill "$standin" 2>/dev/null; wait "$standin" 2>/dev/null; rm -rf "$work"; }
trap cleanup EXIT
trap 'exit 130' INT TERM
for _ in $(seq 1 300); do
    [ -s "$work/port" ] && break
    kill -0 "$standin" 2>/dev/null || { cat "$work/standin.log" >&2; exit 1; }
    sleep 0.1
done
[ -s "$work/port" ] || { echo "StandIn no arrancó" >&2; cat "$work/standin.log" >&2; exit 1; }
port="$(cat "$work/port")"
cat /etc/ssl/certs/ca-certificates.crt "$work/ca.pem" >"$work/bundle.pem"
# Un HOME nuevo con Documents (la app guarda allí; sin la carpeta, MyDocuments sería "").
mkdir -p "$work/home/Documents" "$work/home/.local/share"

# 3) CMD a través del stand-in.
export HTTPS_PROXY="http://127.0.0.1:$port" https_proxy="http://127.0.0.1:$port"
export HTTP_PROXY="http://127.0.0.1:$port" http_proxy="http://127.0.0.1:$port"
export NO_PROXY="localhost,127.0.0.1" no_proxy="localhost,127.0.0.1"
unset XDG_DATA_HOME XDG_CONFIG_HOME XDG_DOCUMENTS_DIR
export SSL_CERT_FILE="$work/bundle.pem" HOME="$work/home"
"$@"
exit $?
