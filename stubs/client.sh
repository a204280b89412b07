#!/bin/sh
# Stand-in for the installed Electron client "AI获客助手.exe", its bundled resources/rcedit/rcedit.exe
# and the uninstaller: appends its own path and its arguments, one line per start, to client.log.
echo "$0 $*" >> "${TMPDIR:-/tmp}/client.log"
