#!/bin/bash
# J14: stores a background process (a row of BACKGROUNDPROCESS in the test database of
# 034_DornenoDoc/Database/DornenoAdmin.ini) and runs it with the worker; "kill" reaches the
# worker's standard input after KILL_AFTER seconds (default 5), then the status row is printed.
# Usage: run-process.sh <PROCESS_NAME> [PARAMETERS] [USER]
#   e.g. run-process.sh ZGWAUDITCLEANUP
#        run-process.sh BACKGROUNDSERVICE_DELETEBOOK 'CATCHWORD|K1' admin
set -e
cd "$(dirname "$0")"
NAME="$1"; PARAMS="${2:-}"; USR="${3:-}"
if [ -z "$NAME" ]; then echo "usage: $0 <PROCESS_NAME> [PARAMETERS] [USER]" >&2; exit 2; fi
DB="mysql -h127.0.0.1 -udorneno -pdorneno dorneno_test"
ID=$(cat /proc/sys/kernel/random/uuid | tr -d - | tr a-f A-F)
# each value reaches MariaDB as a parameter, its bytes as a hex literal, so no text needs escaping
val() { echo "CONVERT(X'$(printf %s "$1" | od -An -v -tx1 | tr -d ' \n')' USING utf8mb4)"; }
SETID="SET @id = $(val "$ID");"
$DB -e "$SETID SET @name = $(val "$NAME"), @params = $(val "$PARAMS"), @usr = $(val "$USR"); PREPARE ins FROM 'INSERT INTO BACKGROUNDPROCESS (PROCESS_ID, PROCESS_NAME, PARAMETERS, PROCESS_USER) VALUES (?, ?, ?, ?)'; EXECUTE ins USING @id, @name, @params, @usr;"
echo "process $ID ($NAME)"
(sleep "${KILL_AFTER:-5}"; echo kill) | MONO_IOMAP=all mono bin/Debug/DornenoBackgroundWorker.exe "$ID"
$DB -e "$SETID PREPARE sel FROM 'SELECT PROCESS_STATUS, DONE, STATUS_PERCENTAGE, STATUS_TEXT, STATUS_MESSAGE, STATUS_ADDITIONALINFO, ACTION_DETAIL, OUTPUT_ACTION, START_TIME, LAST_UPDATE FROM BACKGROUNDPROCESS WHERE PROCESS_ID = ?'; EXECUTE sel USING @id\G"
