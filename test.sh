#!/usr/bin/env bash
# Builds the native libraries, the program and its tests, then runs the tests in a network
# namespace of their own (lo up, fe80::1 on lo), where the servers' fixed ports are free.
set -euo pipefail
cd "$(dirname "$0")"
cmake -S src/faxsend -B build/native -DCMAKE_LIBRARY_OUTPUT_DIRECTORY="$PWD/build/native/out" -DCMAKE_RUNTIME_OUTPUT_DIRECTORY="$PWD/build/native/out"
cmake --build build/native
dotnet build tests/HikariDenwaSimulator.Tests
unshare -n sh -c 'ip link set lo up && ip -6 addr add fe80::1/64 dev lo && dotnet test tests/HikariDenwaSimulator.Tests --no-build "$@"' sh "$@"
