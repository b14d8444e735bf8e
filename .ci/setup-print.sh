# Print tests: a CUPS scheduler on this machine with one default queue, so the printer information
# (name, model, port) comes from CUPS. The queue points at a device nobody listens to; nothing is
# printed to it. Sourced by .ci/run as root; idempotent and quiet.
if ! command -v cupsd >/dev/null || ! command -v lpadmin >/dev/null; then
    apt-get update -qq >/dev/null 2>&1
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends cups-daemon cups-client >/dev/null 2>&1
fi
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 1 30); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 1; done
export PRINT_TEST_PRINTER=PrintTestsLabel
export PRINT_TEST_PRINTER_URI=ipp://127.0.0.1:631/printers/PrintTestsDevice
lpstat -v "$PRINT_TEST_PRINTER" >/dev/null 2>&1 || lpadmin -p "$PRINT_TEST_PRINTER" -E -v "$PRINT_TEST_PRINTER_URI" -m raw >/dev/null 2>&1
lpadmin -d "$PRINT_TEST_PRINTER" >/dev/null 2>&1
