# Sourced by test.sh and start.sh: starts the backend stand-in (stubs/Backend) in the background and
# points the app process at it: HTTPS_PROXY (its CONNECT tunnel) and SSL_CERT_FILE (its certificate).
BACKEND_PORT="${BACKEND_PORT:-18443}"
BACKEND_DIR="$(mktemp -d)"
dotnet build stubs/Backend/Backend.csproj -c Release -v q -nologo >/dev/null
dotnet stubs/Backend/bin/Release/net10.0/Backend.dll --port "$BACKEND_PORT" --cert "$BACKEND_DIR/cert.pem" >"$BACKEND_DIR/backend.log" 2>&1 &
BACKEND_PID=$!
trap 'kill $BACKEND_PID 2>/dev/null || true' EXIT
for _ in $(seq 1 100); do [ -s "$BACKEND_DIR/cert.pem" ] && break; sleep 0.2; done
[ -s "$BACKEND_DIR/cert.pem" ] || { cat "$BACKEND_DIR/backend.log"; echo "backend stand-in did not start" >&2; exit 1; }
export HTTPS_PROXY="http://127.0.0.1:$BACKEND_PORT" SSL_CERT_FILE="$BACKEND_DIR/cert.pem" BACKEND_LOG="$BACKEND_DIR/backend.log"
