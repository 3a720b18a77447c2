#!/usr/bin/env bash
# Builds the program and runs every test: the service tests on .NET, then the older forms under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test tests/LockBox.Tests/LockBox.Tests.csproj
bash tests/run-forms-tests.sh
