# Sourced by test.sh and start.sh: the local player page loads hls.js from the app's raw asset
# Resources/Raw/hls.min.js, which is not kept in git: fetched once from the npm registry.
HLSJS=src/Resources/Raw/hls.min.js
if [ ! -s "$HLSJS" ]; then
  HLSJS_TMP="$(mktemp -d)"
  (cd "$HLSJS_TMP" && npm pack hls.js@1.5.13 --silent >/dev/null && tar -xzf hls.js-1.5.13.tgz package/dist/hls.min.js)
  cp "$HLSJS_TMP/package/dist/hls.min.js" "$HLSJS"
  rm -rf "$HLSJS_TMP"
fi
