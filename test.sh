#!/usr/bin/env bash
# Builds the program and runs every test: the service tests on .NET.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test tests/LockBox.Tests/LockBox.Tests.csproj
