#!/bin/sh
# Stands in for the UI that the service starts from its Path option (IpcTests): keeps the service's
# PipeCommand (the first argument), names on standard output the pipes the test created in the UI's
# role, and stays up until the service ends it or its process is gone.
printf '%s' "$1" > "$FAKE_UI_ARGUMENT"
echo "$FAKE_UI_PIPE_COMMAND"
while kill -0 "$PPID" 2>/dev/null; do sleep 1; done
