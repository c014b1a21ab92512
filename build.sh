#!/usr/bin/env bash
# Builds the three Navy programs into out/ and the stand-ins in stubs/, then runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o stubs/windows/libuser32.dll.so stubs/windows/user32.c
# The sample project's song: a click track at 120 BPM.
[ -f stubs/EffectCraft/song.wav ] || ffmpeg -v error -f lavfi -i "aevalsrc='if(lt(mod(t\,0.5)\,0.02)\,sin(2*PI*1000*t)\,0)':s=22050:d=10" stubs/EffectCraft/song.wav
# Setup embeds the Console and Disk Render, so building it builds all three.
dotnet build -nologo -v q NavySetup/NavySetup.csproj
xvfb-run -a dotnet test -nologo tests/Navy.Tests.csproj
