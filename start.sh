#!/usr/bin/env bash
# Starts the launcher here: the stand-in game server (stubs/server) on localhost, Mono told to
# trust its certificate in a configuration folder of the project's own (XDG_CONFIG_HOME under
# stubs/server/data, so the user's own Mono store stays as it is), launcher.json beside
# DorraVio.exe pointing at it, then DorraVio.exe under Mono (on the display in DISPLAY, else on a
# new Xvfb). Arguments go to DorraVio.exe.
# WLY_PORT sets the server's port (5443); build first (README).
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${WLY_PORT:-5443}
bin="$here/src/bin/Debug/net48"
server="$here/stubs/server"
if ! (exec 3<>"/dev/tcp/localhost/$port") 2>/dev/null; then
  (cd "$server" && exec dotnet bin/Debug/net10.0/server.dll --port "$port" --root "$server" > "$server/data.log" 2>&1 &)
  for i in $(seq 1 100); do (exec 3<>"/dev/tcp/localhost/$port") 2>/dev/null && break; sleep 0.2; done
fi
export XDG_CONFIG_HOME="$server/data/config"
cert-sync --quiet --user "$server/data/localhost.crt" > /dev/null
printf '{"api":"https://localhost:%s","play":"https://localhost:%s/web/index.html"}\n' "$port" "$port" > "$bin/launcher.json"
cd "$bin"
if [ -n "$DISPLAY" ]; then exec mono DorraVio.exe "$@"; else exec xvfb-run -a -s "-screen 0 1600x1000x24" mono DorraVio.exe "$@"; fi
