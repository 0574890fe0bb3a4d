#!/usr/bin/env bash
# Stand-in for the Azure cloud used in tests and local runs: sets up and starts stubs/Cloud.
# Makes (once) a CA and a server certificate for every host the seed needs, trusts the CA system-wide,
# maps the hosts to 127.0.0.1 in /etc/hosts, builds and starts the server in the background and prints
# the environment variables a client needs. Idempotent: a healthy server with the same seed is left running.
# Usage: stubs/Cloud/setup.sh [seed.json]   (or CLOUD_STANDIN_SEED=...; default stubs/Cloud/seed.json)
#        stubs/Cloud/setup.sh --stop
set -euo pipefail
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RUN="$HERE/.run"
HTTP_PORT="${CLOUD_STANDIN_HTTP_PORT:-42356}"
mkdir -p "$RUN"
log() { echo "[cloud-standin] $*" >&2; }

stop() {
  if [[ -f "$RUN/server.pid" ]]; then
    local pid; pid="$(cat "$RUN/server.pid")"
    if kill -0 "$pid" 2>/dev/null; then kill "$pid"; for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done; fi
    rm -f "$RUN/server.pid"
  fi
}
if [[ "${1:-}" == "--stop" ]]; then stop; log "stopped"; exit 0; fi

SEED="$(realpath "${1:-${CLOUD_STANDIN_SEED:-$HERE/seed.json}}")"
[[ -f "$SEED" ]] || { log "seed file not found: $SEED"; exit 1; }

health() { curl -fsS --max-time 3 "http://127.0.0.1:$HTTP_PORT/_standin/health" 2>/dev/null; }
print_env() { curl -fsS --max-time 3 "http://127.0.0.1:$HTTP_PORT/_standin/env"; }

# Already running with this seed and answering over HTTPS too: nothing to do.
if h="$(health)" && [[ "$h" == *"\"seed\":\"$SEED\""* ]] && curl -fsS --max-time 3 https://management.azure.com/_standin/health >/dev/null 2>&1; then
  log "already running (pid $(cat "$RUN/server.pid" 2>/dev/null || echo '?'))"
  print_env; exit 0
fi
stop

for tool in openssl curl sqlite3 update-ca-certificates; do
  if ! command -v "$tool" >/dev/null 2>&1; then
    log "installing what is missing ($tool)"
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq >/dev/null && apt-get install -y -qq openssl curl sqlite3 ca-certificates >/dev/null
    break
  fi
done

log "building"
dotnet build "$HERE/Cloud.csproj" -c Release -o "$RUN/bin" -nologo -v q >"$RUN/build.log" 2>&1 || { cat "$RUN/build.log" >&2; exit 1; }

# Host names: the defaults and whatever the seed needs (vaults, storage, workspaces, ingestion, "hosts").
dotnet "$RUN/bin/Cloud.dll" --hosts "$SEED" | sort -u >"$RUN/hosts.new"

# CA (made once) and a server certificate whose SANs list every host exactly.
if [[ ! -f "$RUN/ca.key" || ! -f "$RUN/ca.crt" ]]; then
  log "making the CA"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Hydra Cloud Stand-in CA" \
    -keyout "$RUN/ca.key" -out "$RUN/ca.crt" -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  rm -f "$RUN/server.crt"
fi
if [[ ! -f "$RUN/server.crt" || ! -f "$RUN/hosts.txt" ]] || ! cmp -s "$RUN/hosts.new" "$RUN/hosts.txt"; then
  log "making the server certificate for $(wc -l <"$RUN/hosts.new") hosts"
  { echo "subjectAltName=$(sed 's/^/DNS:/' "$RUN/hosts.new" | paste -sd, -)"; echo "basicConstraints=CA:FALSE"; echo "keyUsage=digitalSignature,keyEncipherment"; echo "extendedKeyUsage=serverAuth"; } >"$RUN/server.ext"
  openssl req -newkey rsa:2048 -nodes -subj "/CN=management.azure.com" -keyout "$RUN/server.key" -out "$RUN/server.csr" 2>/dev/null
  openssl x509 -req -in "$RUN/server.csr" -CA "$RUN/ca.crt" -CAkey "$RUN/ca.key" -CAcreateserial -days 825 -sha256 -extfile "$RUN/server.ext" -out "$RUN/server.crt" 2>/dev/null
  mv "$RUN/hosts.new" "$RUN/hosts.txt"
else
  rm -f "$RUN/hosts.new"
fi

# Trust the CA system-wide (OpenSSL store, which .NET and curl use on Linux).
if ! cmp -s "$RUN/ca.crt" /usr/local/share/ca-certificates/hydra-cloud-standin.crt 2>/dev/null; then
  log "trusting the CA"
  cp "$RUN/ca.crt" /usr/local/share/ca-certificates/hydra-cloud-standin.crt
  update-ca-certificates >/dev/null 2>&1
fi

# Map each host to 127.0.0.1 (only adding lines that are missing).
while read -r h; do
  [[ -z "$h" ]] && continue
  grep -qE "^127\.0\.0\.1[[:space:]]+([^#]*[[:space:]])?${h//./\\.}([[:space:]]|$)" /etc/hosts || echo "127.0.0.1 $h # hydra cloud stand-in" >>/etc/hosts
done <"$RUN/hosts.txt"

log "starting (log: $RUN/server.log)"
setsid nohup dotnet "$RUN/bin/Cloud.dll" --seed "$SEED" --cert "$RUN/server.crt" --key "$RUN/server.key" --http-port "$HTTP_PORT" \
  >"$RUN/server.log" 2>&1 </dev/null &
echo $! >"$RUN/server.pid"
for _ in $(seq 150); do
  if health >/dev/null && curl -fsS --max-time 3 https://management.azure.com/_standin/health >/dev/null 2>&1; then
    log "ready (pid $(cat "$RUN/server.pid"))"
    print_env; exit 0
  fi
  kill -0 "$(cat "$RUN/server.pid")" 2>/dev/null || break
  sleep 0.2
done
log "the server did not come up; its log:"; cat "$RUN/server.log" >&2; exit 1
