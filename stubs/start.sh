#!/usr/bin/env bash
# Starts the game stand-in (stubs/Game) with the plugin installed in a game folder, made when missing:
#   bash stubs/start.sh [GAME_DIR]        (default: ./game)
# Typed commands on standard input drive it (README). Steam's relaunch is honoured: while the xdg-open stand-in
# has recorded a steam:// request in the game folder, the game is started again.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
game_dir=$(mkdir -p "${1:-${GAME_DIR:-$repo/game}}" && cd "${1:-${GAME_DIR:-$repo/game}}" && pwd)
# One build at a time, as several games may be started at once.
flock "$repo/stubs/.build.lock" dotnet build "$repo/stubs/Game/Game.csproj" -v q -nologo >&2
flock "$repo/stubs/.build.lock" dotnet build "$repo/src/LethalModManager.csproj" -v q -nologo >&2
plugin_dir="$game_dir/BepInEx/plugins/veldaro-LethalModManager"
mkdir -p "$plugin_dir"
cp "$repo/src/bin/Debug/netstandard2.1/LethalModManager.dll" "$plugin_dir/"
[ -f "$game_dir/doorstop_config.ini" ] || printf '[General]\nenabled=true\ntargetAssembly=BepInEx\\core\\BepInEx.Preloader.dll\n' > "$game_dir/doorstop_config.ini"
export PATH="$repo/stubs:$PATH" GAME_DIR="$game_dir"
while true; do
  rm -f "$game_dir/steam-request.txt"
  status=0
  (cd "$game_dir" && dotnet "$repo/stubs/Game/bin/Debug/net10.0/Game.dll") || status=$?
  if [ "$status" -eq 137 ]; then
    echo "[Game] The game process was killed."
    for _ in $(seq 100); do [ -f "$game_dir/steam-request.txt" ] && break; sleep 0.1; done
  fi
  [ -f "$game_dir/steam-request.txt" ] || exit "$status"
  echo "[Steam] Starting the game again: $(cat "$game_dir/steam-request.txt")"
done
