#!/usr/bin/env bash
# Starts the stand-in backend, points NUMPROOF_SERVER at it, puts the stand-ins in stubs/bin on
# PATH and runs CylaNex.exe with the arguments given (none, --checkin or --poll); stops the
# backend when CylaNex ends. Build first with `dotnet build`.
# NUMPROOF_PORT (8931) picks the port, NUMPROOF_STUB_DIR (~/.numproof-stubs) the stand-ins' state:
# the backend's data folder (seeded once from stubs/data), tasks/ and msiexec.log.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=${NUMPROOF_PORT:-8931}
export NUMPROOF_STUB_DIR=${NUMPROOF_STUB_DIR:-$HOME/.numproof-stubs}
mkdir -p "$NUMPROOF_STUB_DIR/data"
cp -n "$here"/data/* "$NUMPROOF_STUB_DIR/data/"
mono "$here/Backend/bin/Debug/net48/Backend.exe" "$port" "$NUMPROOF_STUB_DIR/data" &
backend=$!
trap 'kill $backend 2>/dev/null' EXIT
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
export NUMPROOF_SERVER="http://127.0.0.1:$port" PATH="$here/bin:$PATH"
mono "$here/../src/CylaNex/bin/Debug/net48/CylaNex.exe" "$@"
