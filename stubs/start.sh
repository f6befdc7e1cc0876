#!/usr/bin/env bash
# Builds, sets up and starts the stand-ins that the tests and the programs talk to (see README, "Stand-ins"):
# the native SDK and kernel32 libraries, the certificates and Mono's trust, the MQTT broker (mosquitto on
# 127.0.0.1:443) and the gather server (gather_server.py). Writes stubs/run/env.sh for the test and start commands.
# `bash stubs/start.sh stop` stops the broker and the gather server.
set -euo pipefail
cd "$(dirname "$0")"
run=$PWD/run

stop() {
  for pid in "$run"/*.pid; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
    rm -f "$pid"
  done
}
stop
[ "${1:-}" = stop ] && exit 0

need=()
for p in mosquitto mosquitto-clients libmosquitto-dev gcc openssl mono-complete libsqlite3-0; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}"
fi

mkdir -p "$run/lib" "$run/uploads"
bash native/build.sh "$run/lib"
mkdir -p ~/.mono
echo "<configuration><dllmap dll=\"kernel32.dll\" target=\"$run/lib/libkernel32.so\"/></configuration>" > ~/.mono/config

# Stand-in CA and the gather server's certificate for localhost; Mono trusts the CA and the two cloud roots.
if [ ! -f "$run/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=PCAgent Stand-in CA $(date +%s)" \
    -keyout "$run/ca.key" -out "$run/ca.pem" 2>/dev/null
  openssl req -new -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$run/server.key" -out "$run/server.csr" 2>/dev/null
  openssl x509 -req -in "$run/server.csr" -CA "$run/ca.pem" -CAkey "$run/ca.key" -CAcreateserial -days 3650 \
    -extfile <(echo "subjectAltName=DNS:localhost") -out "$run/server.pem" 2>/dev/null
fi
cat "$run/ca.pem" /etc/ssl/certs/Amazon_Root_CA_1.pem /etc/ssl/certs/GlobalSign_Root_CA.pem > "$run/bundle.pem"
cert-sync --user "$run/bundle.pem" >/dev/null

cat > "$run/mosquitto.conf" <<CONF
listener 443 127.0.0.1
allow_anonymous true
user root
pid_file $run/mosquitto.pid
log_dest file $run/mosquitto.log
CONF
mosquitto -c "$run/mosquitto.conf" -d 2>/dev/null

export GATHER_SIGN_ID=${GATHER_SIGN_ID:-stand-in-id} GATHER_SIGN_PASSWORD=${GATHER_SIGN_PASSWORD:-stand-in-pw}
rm -f "$run/gather.port"
nohup python3 gather_server.py --dir "$run" --sign-id "$GATHER_SIGN_ID" --sign-password "$GATHER_SIGN_PASSWORD" \
  > "$run/gather.log" 2>&1 &
echo $! > "$run/gather.pid"
for _ in $(seq 50); do [ -s "$run/gather.port" ] && break; sleep 0.1; done
[ -s "$run/gather.port" ] || { cat "$run/gather.log"; exit 1; }

cat > "$run/env.sh" <<ENV
export MONO_IOMAP=all
export LD_LIBRARY_PATH=$run/lib\${LD_LIBRARY_PATH:+:\$LD_LIBRARY_PATH}
export STUB_RUN=$run
export GATHER_URL=localhost:$(cat "$run/gather.port")
export GATHER_SIGN_ID=$GATHER_SIGN_ID
export GATHER_SIGN_PASSWORD=$GATHER_SIGN_PASSWORD
ENV
echo "stand-ins started: broker 127.0.0.1:443, gather server https://localhost:$(cat "$run/gather.port")"
