# Sockets tests: the TCP/UDP peers are made by the tests on 127.0.0.1. Serial tests: a socat
# pseudo-terminal pair stands in for a serial cable. Its ends are linked as /dev/ttyUSB70 (the
# port the library opens; Mono only lists /dev/ttyUSB* names) and /dev/ttyUSB71 (the device end
# the tests use), and an LD_PRELOAD shim lets Mono's SerialPort open a pty. Sourced by .ci/run
# as root; idempotent and quiet.
if ! command -v socat >/dev/null || ! command -v gcc >/dev/null; then
    apt-get update -qq >/dev/null 2>&1 || true
    apt-get install -y -qq socat gcc >/dev/null 2>&1 || true
fi
SERIAL_SHIM_DIR=/tmp/sockets-ptyshim
mkdir -p "$SERIAL_SHIM_DIR"
if [ ! -f "$SERIAL_SHIM_DIR/ptyshim.so" ] || [ stubs/Serial/ptyshim.c -nt "$SERIAL_SHIM_DIR/ptyshim.so" ]; then
    gcc -shared -fPIC -O2 -o "$SERIAL_SHIM_DIR/ptyshim.so" stubs/Serial/ptyshim.c -ldl || true
fi
if command -v socat >/dev/null && [ -f "$SERIAL_SHIM_DIR/ptyshim.so" ]; then
    if ! [ -e /dev/ttyUSB70 ] || ! pgrep -f "link=/dev/ttyUSB70" >/dev/null; then
        nohup socat pty,raw,echo=0,link=/dev/ttyUSB70,ignoreeof pty,raw,echo=0,link=/dev/ttyUSB71,ignoreeof >/dev/null 2>&1 &
        for i in $(seq 1 50); do [ -e /dev/ttyUSB70 ] && [ -e /dev/ttyUSB71 ] && break; sleep 0.1; done
    fi
    export LD_PRELOAD="$SERIAL_SHIM_DIR/ptyshim.so${LD_PRELOAD:+:$LD_PRELOAD}"
    export SERIAL_TEST_PORT=/dev/ttyUSB70
    export SERIAL_TEST_DEVICE=/dev/ttyUSB71
fi
