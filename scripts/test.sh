#!/usr/bin/env bash
# Builds the solution and runs all tests against a fresh PostgreSQL test database (quantengine_test).
set -uo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
bash "$ROOT/scripts/db.sh" quantengine_test fresh || exit 1
export ConnectionStrings__DefaultConnection="Host=localhost;Port=5432;Database=quantengine_test;Username=postgres;Password=postgres"
LOG="$(mktemp)"
dotnet test "$ROOT/QuantEngine.sln" -nologo 2>&1 | tee "$LOG"
STATUS=${PIPESTATUS[0]}
PASSED=$(grep -oE "Passed: +[0-9]+" "$LOG" | awk '{s+=$2} END {print s+0}')
FAILED=$(grep -oE "Failed: +[0-9]+" "$LOG" | awk '{s+=$2} END {print s+0}')
echo "Tests: $PASSED passed, $FAILED failed"
exit $STATUS
