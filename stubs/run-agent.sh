#!/bin/bash
# Stands in for the Privilege Manager agent: holds the target, hands AdvMessageAction its payload in the
# ACACTION_* environment, then lets the target go on (exit code 0) or ends it (any other).
# Usage: stubs/run-agent.sh ACTION_ID [TARGET [ARGUMENT...]]   (the target defaults to: sleep 600)
here=$(cd "$(dirname "$0")" && pwd)
export ARELLIA_AGENT_DATA=${ARELLIA_AGENT_DATA:-$here/agent-data}
action=$1
shift
[ $# -gt 0 ] || set -- sleep 600
sh -c 'kill -STOP $$; exec "$@"' sh "$@" &
export ACACTION_TARGET_PID=$! ACACTION_TARGET_PATH=$(type -P "$1") ACACTION_TARGET_COMMANDLINE="$*"
export ACACTION_PARENT_PID=$$ ACACTION_PARENT_PATH=$BASH
export ACACTION_SECURE_EXIT_EVENT=${ACACTION_SECURE_EXIT_EVENT:-$ARELLIA_AGENT_DATA/secure-exit-event}
rm -f "$ACACTION_SECURE_EXIT_EVENT"
mono "$here/../src/bin/Debug/net48/AdvMessageAction.exe" /actionId:$action /policyId:${POLICY_ID:-4c2e1d0b-7a69-4f58-8e37-2d1c0b9a8f76}
code=$?
echo "AdvMessageAction exit code: $code"
if [ $code = 0 ]; then kill -CONT $ACACTION_TARGET_PID; wait $ACACTION_TARGET_PID; else kill -KILL $ACACTION_TARGET_PID; fi 2>/dev/null
exit $code
