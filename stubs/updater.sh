#!/bin/sh
# Stand-in for the client's updater: prints the deploy file path it was given, waits a few seconds and exits.
echo "updater: deploy file [$1]"
sleep "${UPDATER_SECONDS:-5}"
echo "updater: done"
