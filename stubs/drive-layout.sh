#!/usr/bin/env bash
# Lays out DIR as the agent's C: drive under Mono. A Windows path that the code writes as one
# literal string ('C:\A\B\x') is a single file name here, while Path.Combine(@"C:\A", "B", "x")
# gives the nested 'C:\A/B/x'. Where the code uses both spellings of one path, one is a symlink to
# the other, so they meet as on Windows: a literal folder name links to the nested folder, and a
# nested file name links to the literal file (Mono's File.Exists and FileInfo.Length would see the
# link itself when its target is missing).
set -eu
cd "$1"
agent='C:\ProgramData\SmartClass-Student-Agent'
client='C:\SmartClass-Student'
mkdir -p "$agent/Logs" "$agent/Update" "$agent/Temp" "$client/Media-Student"
for name in Logs Temp Update; do
    ln -sfn "$agent/$name" "$agent\\$name"
done
ln -sfn "../../$agent\\Update\\SmartClass_Student_AGENT.exe" "$agent/Update/SmartClass_Student_AGENT.exe"
for name in SCVER.txt 3737.009; do
    ln -sfn "../../$client\\Media-Student\\$name" "$client/Media-Student/$name"
done
