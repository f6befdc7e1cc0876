#!/bin/bash
# Builds the native stand-ins into OUTDIR: libAWSIoTSDK.so, libAliMqttLib.so, libkernel32.so.
set -euo pipefail
out=${1:?usage: build.sh OUTDIR}
src=$(dirname "$0")
mkdir -p "$out"
cc="gcc -shared -fPIC -O2 -Wall"
$cc -o "$out/libAWSIoTSDK.so" "$src/mqttsdk.c" -lmosquitto -lpthread
$cc -DALI -o "$out/libAliMqttLib.so" "$src/mqttsdk.c" -lmosquitto -lpthread
$cc -o "$out/libkernel32.so" "$src/kernel32.c"
