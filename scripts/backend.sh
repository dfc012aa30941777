# Sourced by test.sh and start.sh: starts the backend stand-in (stubs/Backend) in the background and
# points the app process at it: HTTPS_PROXY (its CONNECT tunnel) and SSL_CERT_FILE (its certificate).
BACKEND_PORT="${BACKEND_PORT:-18443}"
BACKEND_DIR="$(mktemp -d)"
if [ -n "${ARTIFACTS:-}" ]; then
  dotnet build stubs/Backend/Backend.csproj -c Release -v q -nologo --artifacts-path "$ARTIFACTS" >/dev/null
  BACKEND_DLL="$ARTIFACTS/bin/Backend/release/Backend.dll"
else
  dotnet build stubs/Backend/Backend.csproj -c Release -v q -nologo >/dev/null
  BACKEND_DLL=stubs/Backend/bin/Release/net10.0/Backend.dll
fi
dotnet "$BACKEND_DLL" --port "$BACKEND_PORT" --cert "$BACKEND_DIR/cert.pem" >"$BACKEND_DIR/backend.log" 2>&1 &
BACKEND_PID=$!
trap 'kill $BACKEND_PID 2>/dev/null || true' EXIT
for _ in $(seq 1 100); do [ -s "$BACKEND_DIR/cert.pem" ] && break; sleep 0.2; done
[ -s "$BACKEND_DIR/cert.pem" ] || { cat "$BACKEND_DIR/backend.log"; echo "backend stand-in did not start" >&2; exit 1; }
export HTTPS_PROXY="http://127.0.0.1:$BACKEND_PORT" SSL_CERT_FILE="$BACKEND_DIR/cert.pem" BACKEND_LOG="$BACKEND_DIR/backend.log"
echo "backend stand-in on 127.0.0.1:$BACKEND_PORT, log $BACKEND_LOG" >&2
