#!/usr/bin/env bash
# The test command: starts the tests' MySQL server, runs every test against it, stops the server.
set -euo pipefail
cd "$(dirname "$0")/.."
ZENVITOR_TEST_MYSQL=$(tools/mysql-server.sh start "${ZENVITOR_MYSQL_FOLDER:-.mysql}" "${ZENVITOR_MYSQL_PORT:-3391}")
export ZENVITOR_TEST_MYSQL
trap 'tools/mysql-server.sh stop "${ZENVITOR_MYSQL_FOLDER:-.mysql}" "${ZENVITOR_MYSQL_PORT:-3391}"' EXIT
dotnet test Zenvitor.slnx "$@"
