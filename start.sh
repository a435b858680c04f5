#!/bin/bash
# Builds MelvoZa.exe, lays the stand-ins of stubs/ beside it as a user's program folder holds
# them, and starts it. Without a DISPLAY it starts Xvfb and a notification area (trayer) first.
set -e
cd "$(dirname "$0")"
export PATH="$PATH:/usr/sbin"
need=""
for p in mono:mono-complete Xvfb:xvfb trayer:trayer apache2:apache2 mariadbd:mariadb-server gcc:gcc; do
	command -v "${p%%:*}" > /dev/null || need="$need ${p#*:}"
done
[ -z "$need" ] || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $need; }
dotnet build src/MelvoZa.csproj
out=src/bin/Debug/net48
cp -r stubs/xampplite stubs/FirefoxPortable stubs/AlrerioUCheck "$out"/
gcc -o "$out/FirefoxPortable/alrerio_ffp" stubs/FirefoxPortable/alrerio_ffp.c
gcc -shared -fPIC -o "$out/libuser32.so" stubs/user32.c
if [ -z "$DISPLAY" ]; then
	export DISPLAY=:7
	Xvfb $DISPLAY > /dev/null 2>&1 &
	sleep 1
	trayer > /dev/null 2>&1 &
fi
cd "$out" && exec mono MelvoZa.exe
