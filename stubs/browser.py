#!/usr/bin/env python3
"""Stand-in for the browser and its extension: starts the host given as arguments, writes each
line of its own input to it as a frame, prints each frame the host writes as a line, and closes
the host's stdin at the end of its input."""
import struct
import subprocess
import sys
import threading

host = subprocess.Popen(sys.argv[1:], stdin=subprocess.PIPE, stdout=subprocess.PIPE)


def print_frames():
    while len(length := host.stdout.read(4)) == 4:
        print(host.stdout.read(struct.unpack('<I', length)[0]).decode(), flush=True)


reader = threading.Thread(target=print_frames)
reader.start()
for line in sys.stdin:
    body = line.rstrip('\n').encode()
    host.stdin.write(struct.pack('<I', len(body)) + body)
    host.stdin.flush()
host.stdin.close()
reader.join()
sys.exit(host.wait())
