#!/usr/bin/env bash
# Sets the machine up (as root), then builds the solution and runs every test.
set -e
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet test BackEnd.sln
