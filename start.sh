#!/usr/bin/env bash
# Starts the program here (after build.sh): under Xvfb with two screens of different sizes when no
# display is set, with the stand-ins of stubs/: Windows' display API (user32/libuser32.so), the
# display driver's registry keys (Driver), its ddmgr service (bin/net), the default browser
# (bin/iexplore), and an SMTP server from Debian's python3-aiosmtpd on App.config's port, which
# keeps the mails in $MAILDIR (default /tmp/usbwall-mail). The page's calls are typed on standard
# input; the browser's scripts and the calls' values come back on standard output.
# "start.sh example" runs the DisplayDevInformation example instead.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a -s "-screen 0 1280x1024x24 -screen 1 800x600x24 +xinerama -noreset" bash "$0" "$@"
fi
export PATH="$here/stubs/bin:$PATH" LD_LIBRARY_PATH="$here/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
mono "$here/stubs/Driver/bin/Release/net48/Driver.exe" >&2
if [ "${1:-}" = example ]; then
  exec mono "$here/DisplayDevInformation.Example/bin/Release/net48/Example.exe"
fi
app="$here/ChromiumConcept/bin/Release/net48/ChromiumConcept.exe"
port=$(sed -n 's/.*<network .*port="\([0-9]*\)".*/\1/p' "$app.config")
/usr/bin/python3 -m aiosmtpd -n -l "localhost:$port" -c aiosmtpd.handlers.Mailbox "${MAILDIR:-/tmp/usbwall-mail}" &
smtp=$!
trap 'kill $smtp 2>/dev/null' EXIT
mono "$app"
