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
# -noreset: else Xvfb resets when one test's agent leaves, and the next agent may find no display.
xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" dotnet test tests --no-build
