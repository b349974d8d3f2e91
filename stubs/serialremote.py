#!/usr/bin/env python3
"""A stand-in for the serial remote panel of the EtherCAT service (not that device), for trials.

Start:  python3 stubs/serialremote.py
Opens a pseudo-terminal and prints its path on the first line; give that path to the service as
`--serial-remote PATH`. Like the panel, it sends its two analog channels (A0 feed, A2 main, four
hex digits each) every 100 ms, which is the service's heartbeat. It prints the LED lines the
service sends (`LSxxxx`) with the names of the lit LEDs whenever they change. Lines typed into it:
  A0hhhh / A2hhhh   turn a knob (sent from then on)     BP0000  button 1: clear fault / enable
  BP0001            button 2: disable                   BD0003 / BD0004 / BD000E  feeder LEFT /
  BU0003 ...        release a feeder button                     RIGHT / TORQUE pressed
Any other line is passed on as it is. End with Ctrl-D.
"""
import os, pty, select, time, tty

LEDS = ((1 << 0, "READY"), (1 << 1, "RUN"), (1 << 2, "LOAD25"), (1 << 3, "LOAD50"), (1 << 4, "LOAD75"), (1 << 15, "ERROR"))


def send(fd, line):
    try:
        os.write(fd, (line + "\r\n").encode())
    except BlockingIOError:
        pass  # nobody reads the terminal yet and its buffer is full


def main():
    master, slave = pty.openpty()
    tty.setraw(slave)  # kept open, so the terminal stays up while the service is away
    os.set_blocking(master, False)
    print(os.ttyname(slave), flush=True)
    knobs, shown, buf, typed, last = {"0": "0000", "2": "0000"}, None, b"", b"", 0.0
    while True:
        ready = select.select([master, 0], [], [], 0.1)[0]
        if master in ready:
            buf += os.read(master, 1024)
            *lines, buf = buf.split(b"\n")
            for line in (l.strip().decode(errors="replace") for l in lines):
                if line.startswith("LS") and line != shown:
                    bits = int(line[2:6], 16)
                    print(line, " ".join(name for bit, name in LEDS if bits & bit) or "off", flush=True)
                    shown = line
        if 0 in ready:
            data = os.read(0, 1024)
            if not data:
                return
            *lines, typed = (typed + data).split(b"\n")
            for line in (l.strip().decode(errors="replace").upper() for l in lines):
                if len(line) == 6 and line[0] == "A" and line[1] in knobs:
                    knobs[line[1]] = line[2:]
                elif line:
                    send(master, line)
        if time.monotonic() - last >= 0.1:
            last = time.monotonic()
            for channel, value in knobs.items():
                send(master, "A" + channel + value)


if __name__ == "__main__":
    main()
