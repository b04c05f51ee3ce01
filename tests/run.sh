#!/usr/bin/env bash
# The one command that sets up, builds and tests the agent: the stand-ins' setup, the build, the ERP stand-in,
# then the tests under Xvfb.
set -e
cd "$(dirname "$0")/.."
bash stubs/setup.sh
dotnet build tests -v q -nologo
python3 stubs/erp_server.py 2>/dev/null &
server=$!
trap 'kill $server' EXIT
sleep 1
xvfb-run -a dotnet test tests --no-build
