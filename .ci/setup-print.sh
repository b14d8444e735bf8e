# Print tests: a CUPS scheduler on this machine with one default queue, so the printer information
# (name, model, port) comes from CUPS. The queue points at a device nobody listens to; nothing is
# printed to it. Sourced by .ci/run as root; idempotent and quiet. Without CUPS the tests check
# only the no-printer case.
if ! command -v cupsd >/dev/null || ! command -v lpadmin >/dev/null; then
    apt-get update -qq >/dev/null 2>&1 || true
    apt-get install -y -qq --no-install-recommends cups-daemon cups-client >/dev/null 2>&1 || true
fi
if command -v cupsd >/dev/null && command -v lpadmin >/dev/null; then
    pgrep -x cupsd >/dev/null || cupsd || true
    for i in $(seq 1 30); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 1; done
    lpstat -v PrintTestsLabel >/dev/null 2>&1 \
        || lpadmin -p PrintTestsLabel -E -v ipp://127.0.0.1:631/printers/PrintTestsDevice -m raw >/dev/null 2>&1 || true
    if lpadmin -d PrintTestsLabel >/dev/null 2>&1; then
        export PRINT_TEST_PRINTER=PrintTestsLabel
        export PRINT_TEST_PRINTER_URI=ipp://127.0.0.1:631/printers/PrintTestsDevice
    fi
fi
