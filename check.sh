#!/usr/bin/env bash
# Builds both programs and runs every test: the client's self-tests under Mono + Xvfb, then the
# CRM's database tests against MariaDB.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build client/Quaratra.csproj -nologo -v q
dotnet build crm/Crm.csproj -nologo -v q
xvfb-run -a mono client/bin/Debug/Quaratra.exe --self-test
bash crm/tests/run.sh
