#!/usr/bin/env bash
# The start on this machine, standing in for the Windows service manager.
#   stubs/run-agent.sh DIR           runs the service in the foreground (SIGTERM stops it)
#   stubs/run-agent.sh DIR ARGS...   runs the installer with ARGS (e.g. /key=K /server=URL /apikey=A)
# DIR is laid out as the agent's C: drive (stubs/drive-layout.sh); stubs/bin comes first on PATH,
# the registry lives in DIR/registry and the stand-ins record their calls in DIR/stubs.log.
set -eu
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$1"
drive="$(cd "$1" && pwd)"
shift
agent="$here/../src/bin/Debug/net48/SmartClass_Student_AGENT.exe"
updater="$here/Updater/bin/Debug/net48/SmartClass_Student_UPDATER.exe"
[ -f "$agent" ] || dotnet build "$here/../src" -v q
[ -f "$updater" ] || dotnet build "$here/Updater" -v q
"$here/drive-layout.sh" "$drive"
export PATH="$here/bin:$PATH" MONO_REGISTRY_PATH="$drive/registry" STUBS_LOG="$drive/stubs.log"
cd "$drive"
if [ $# -gt 0 ]; then
    exec mono "$agent" "$@"
fi
cp "$updater" 'C:\ProgramData\SmartClass-Student-Agent\Update\SmartClass_Student_UPDATER.exe'
# The update jobs copy the new build over Application.ExecutablePath, which is the service host's
# own EXE: so the host is a private copy, made afresh at each start.
cp /usr/lib/mono/4.5/mono-service.exe "$drive/mono-service.exe"
exec mono "$drive/mono-service.exe" -l:"$drive/agent.lock" -d:"$drive" "$agent"
