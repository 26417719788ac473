#!/usr/bin/env bash
# Builds the program and starts it with a working folder (the first argument, or ./run). The program keeps
# db, thumb, layout.config and user.config in its current folder and runs ffmpeg/ffprobe and ffmpeg/ffmpeg
# from there, so the folder gets an ffmpeg link to the machine's tools. The xdg-open stand-in of stubs/ goes
# first on PATH; it records what the program asks the desktop to open in xdg-open.log.
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
work=$(mkdir -p "${1:-$top/run}" && cd "${1:-$top/run}" && pwd)
dotnet build "$top/src/Alledor.csproj" -o "$top/src/bin/start"
ln -sfn "$(dirname "$(command -v ffprobe)")" "$work/ffmpeg"
export PATH="$top/stubs/bin:$PATH"
# Mono's X input method handling crashes on some keys.
export MONO_WINFORMS_XIM_STYLE=disabled
cd "$work"
if [ -n "${DISPLAY:-}" ]; then
	exec mono "$top/src/bin/start/Alledor.exe"
else
	exec xvfb-run -a -s "-screen 0 1280x1024x24" mono "$top/src/bin/start/Alledor.exe"
fi
