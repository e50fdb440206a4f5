#!/usr/bin/env bash
# Builds everything, starts the site with its stand-ins on a new data folder, runs the tests, stops the site.
set -e
cd "$(dirname "$0")"
export MDT_STUB_DIR="$(mktemp -d)"
./start.sh > "$MDT_STUB_DIR/site.log" 2>&1 &
trap 'kill $!; wait' EXIT
for i in $(seq 90); do curl -sf -o /dev/null http://127.0.0.1:8080/Contact && break; sleep 2; done
dotnet test tests || { cat "$MDT_STUB_DIR/site.log"; exit 1; }
