#!/usr/bin/env python3
"""Stand-ins for the kiosk's serial devices (none is here): displays and the ECU.

Each is a pseudo-terminal, linked at the path given, that System.IO.Ports opens as a serial port.
Display: every command written is echoed, followed by its answer bytes; the display keeps its state
(brightness, backlight, gamma, colour balance, firmware, source, soft on/off) and prints each command.
ECU: keeps sending its status line between carriage returns, with the values given at its start.
"""
import argparse
import fcntl
import os
import pty
import struct
import termios
import threading
import time
import tty

SOURCES = {b"P1": "Display Port", b"H1": "HDMI", b"H2": "HDMI2", b"H3": "HDMI3", b"A1": "ARGB", b"F1": "DVI", b"Y1": "Failover"}
GAMMAS = {b"5": "1.8", b"7": "2.0", b"2": "2.2", b"A": "2.4", b"C": "2.6"}
# opcodes whose value is two bytes (two ASCII hex digits, or a source code)
TWO_BYTE_VALUES = {0x81: "brightness", 0xE0: "backlight", 0xB4: "red", 0xB5: "green", 0xB6: "blue", 0x98: "source"}
# opcodes of two bytes answered with one byte
ONE_BYTE_ANSWERS = {0xC1: "enable ack", 0xE7: "backlight mode"}


def open_pty(link):
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.makedirs(os.path.dirname(os.path.abspath(link)), exist_ok=True)
    os.symlink(os.ttyname(slave), link)
    return master, slave  # the slave stays open here, so the master never sees EIO between clients


class Display:
    def __init__(self, number, link, args):
        self.name = f"display{number}"
        self.master, self.slave = open_pty(link)
        self.values = {"brightness": args.brightness, "backlight": args.backlight, "red": 50, "green": 50, "blue": 50}
        self.gamma = b"2"
        self.source = args.source.encode()
        self.firmware = args.firmware.encode()[:8].ljust(8)
        self.soft_on = True
        self.buffer = b""
        print(f"[{self.name}] serial port {link} -> {os.ttyname(self.slave)}", flush=True)

    def value_bytes(self, key):
        if key == "source":
            return self.source
        return f"{self.values[key]:02X}".encode()

    def next_command(self):
        """Takes one whole command from the buffer: (command, answer) or None when more bytes are needed"""
        b = self.buffer
        if not b:
            return None
        op = b[0]
        if op in ONE_BYTE_ANSWERS or op == 0xC8 or op == 0xCB or op == 0x9D:
            length = 2
        elif op in TWO_BYTE_VALUES:
            length = 2 if len(b) > 1 and b[1] == 0x3F else 3
        else:
            self.buffer = b[1:]
            return b[:1], b"", f"unknown byte {op:02X}"
        if len(b) < length:
            return None
        cmd, self.buffer = b[:length], b[length:]
        if op in ONE_BYTE_ANSWERS:
            return cmd, b"\x06", ONE_BYTE_ANSWERS[op]
        if op == 0xC8:
            self.soft_on = cmd[1:2] == b"1"
            return cmd, b"", f"soft {'on' if self.soft_on else 'off'}"
        if op == 0xCB:
            return cmd, self.firmware, "read firmware"
        if op == 0x9D:
            if cmd[1] != 0x3F:
                self.gamma = cmd[1:2]
                return cmd, self.gamma, f"set gamma {GAMMAS.get(self.gamma, self.gamma)}"
            return cmd, self.gamma, "read gamma"
        key = TWO_BYTE_VALUES[op]
        if length == 3:
            if key == "source":
                self.source = cmd[1:3]
            else:
                self.values[key] = int(cmd[1:3].decode(), 16)
            return cmd, self.value_bytes(key), f"set {key} {SOURCES.get(self.source) if key == 'source' else self.values[key]}"
        return cmd, self.value_bytes(key), f"read {key}"

    def run(self):
        while True:
            self.buffer += os.read(self.master, 256)
            while (command := self.next_command()) is not None:
                cmd, answer, text = command
                print(f"[{self.name}] {cmd.hex(' ').upper()} -> {text}", flush=True)
                os.write(self.master, cmd + answer)


class Ecu:
    def __init__(self, link, args):
        self.master, self.slave = open_pty(link)
        self.args = args
        self.started = time.time()
        print(f"[ecu] serial port {link} -> {os.ttyname(self.slave)}", flush=True)

    def line(self):
        a = self.args
        heater = "_," + ("2" if a.temp_protection else "_") + ",_," + ("4" if a.heater else "_")
        uptime = a.uptime + int(time.time() - self.started)
        return f"{a.fans},{a.internal_temp},{a.intake_temp},{a.air_filters},{a.enclosure},{heater},{uptime}s"

    def run(self):
        while True:
            # a new line only when the last one was read, so no client gets a line cut short
            unread = struct.unpack("I", fcntl.ioctl(self.slave, termios.FIONREAD, b"\0\0\0\0"))[0]
            if unread == 0:
                os.write(self.master, ("\r" + self.line() + "\r").encode())
            time.sleep(0.2)


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--display", action="append", default=[], metavar="N=PATH", help="a display's serial port link")
    parser.add_argument("--brightness", type=int, default=70)
    parser.add_argument("--backlight", type=int, default=80)
    parser.add_argument("--source", default="H1", help="source code bytes, e.g. H1 (HDMI), P1 (Display Port)")
    parser.add_argument("--firmware", default="FW1.02.3")
    parser.add_argument("--ecu", metavar="PATH", help="the ECU's serial port link")
    parser.add_argument("--fans", default="1200,1200,1100,1200,0,0,0,0", help="speed,target of fans 1-4")
    parser.add_argument("--internal-temp", default="33.31")
    parser.add_argument("--intake-temp", default="24.69")
    parser.add_argument("--air-filters", default="OK")
    parser.add_argument("--enclosure", default="CLOSED")
    parser.add_argument("--temp-protection", action="store_true")
    parser.add_argument("--heater", action="store_true")
    parser.add_argument("--uptime", type=int, default=240)
    args = parser.parse_args()
    runners = [Display(*d.split("=", 1), args) for d in args.display]
    if args.ecu:
        runners.append(Ecu(args.ecu, args))
    for r in runners:
        threading.Thread(target=r.run, daemon=True).start()
    threading.Event().wait()


if __name__ == "__main__":
    main()
