#!/usr/bin/env bash
# Starts the stand-in servers (http://localhost:5100, https://127.0.0.1:7443) and the app (http://localhost:5000).
set -euo pipefail
cd "$(dirname "$0")"
(cd stubs/Welrodex.Stubs.Servers/compiler && npm ci --no-audit --no-fund --loglevel=error)
dotnet dev-certs https >/dev/null
dotnet build Welrodex.Ada.sln
dotnet run --no-build --project stubs/Welrodex.Stubs.Servers &
servers=$!
trap 'kill $servers' EXIT
dotnet run --no-build --project client/Welrodex.Ada.Client
