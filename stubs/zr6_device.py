#!/usr/bin/env python3
"""Stand-in for the ZR-6 multizone receiver (a device; see README), on a pseudo-terminal.

zr6_device.py PORT [FLASH_FILE] [--boot-loader] [--line-error]

Links the terminal's slave side at PORT and answers as the receiver does: its command prompt
(the wake-up lines, fld,3 and fld,4, which starts the boot loader) and the boot loader's
protocol, which erases, takes uuencoded lines into RAM with their checksums, copies RAM to a
512 KB flash and compares. G 0 T writes that flash to FLASH_FILE and goes back to the receiver.
--line-error damages one character of the first data line received, as line noise would.
"""
import os
import pty
import signal
import sys
import tty

FLASH_SIZE = 512 * 1024
RAM_BASE, RAM_SIZE = 0x40000000, 0x8000
SECTOR_SIZES = [4096] * 8 + [32768] * 14 + [4096] * 6
SECTOR_STARTS = [sum(SECTOR_SIZES[:i]) for i in range(len(SECTOR_SIZES))]
LINES_PER_CHECKSUM = 20
# Boot loader answers.
SUCCESS, INVALID_COMMAND, SECTOR_NOT_PREPARED, COMPARE_ERROR, INVALID_CODE = "0", "1", "9", "10", "19"


def sector_of(address):
    return max(i for i, start in enumerate(SECTOR_STARTS) if start <= address)


class ZR6:
    def __init__(self, fd, flash_file, boot_loader, line_error):
        self.fd, self.flash_file, self.line_error = fd, flash_file, line_error
        self.flash = bytearray(b"\xff" * FLASH_SIZE)
        self.ram = bytearray(b"\xff" * RAM_SIZE)
        self.start_boot_loader() if boot_loader else self.start_receiver()

    def send(self, *lines):
        os.write(self.fd, "".join(line + "\r\n" for line in lines).encode("ascii"))

    def start_receiver(self):
        self.boot_loader, self.awake = False, False

    def start_boot_loader(self):
        self.boot_loader, self.echo, self.unlocked = True, True, False
        self.prepared, self.writing, self.expect_clock = set(), None, False

    def line(self, line):
        if not self.boot_loader:
            self.receiver_command(line)
            return
        if self.echo and line != "?":
            self.send(line)
        if self.writing:
            self.data_line(line)
        else:
            self.loader_command(line)

    def receiver_command(self, line):
        if line == "":
            if self.awake:
                self.send("r,FAIL,2")
            else:
                self.awake = True
                self.send("==== ZR-6 Multizone Receiver ====", "READ FRONT PANEL", "usc,1")
        elif line == "fld,3":
            self.send("rfld,3,OK")
        elif line == "fld,4":
            self.send("rfld,4,OK")
            self.start_boot_loader()

    def loader_command(self, line):
        if line == "?":
            self.send("Synchronized")
            return
        if line == "Synchronized" or (self.expect_clock and line.isdigit()):
            self.expect_clock = line == "Synchronized"
            self.send("OK")
            return
        words = line.split() or [""]
        command, args = words[0], [int(word) for word in words[1:] if word.isdigit()]
        try:
            self.run(command, args)
        except IndexError:
            self.send(INVALID_COMMAND)

    def run(self, command, args):
        if command == "J":
            self.send(SUCCESS, "385940773")
        elif command == "A":
            self.send(SUCCESS)
            self.echo = args[0] == 1
        elif command == "U":
            self.unlocked = args[0] == 23130
            self.send(SUCCESS if self.unlocked else INVALID_CODE)
        elif command == "P":
            self.prepared.update(range(args[0], args[1] + 1))
            self.send(SUCCESS)
        elif command == "E":
            self.erase(range(args[0], args[1] + 1))
        elif command == "W":
            self.writing = {"offset": args[0] - RAM_BASE, "count": args[1], "done": 0, "group": bytearray(), "lines": 0}
            self.send(SUCCESS)
        elif command == "C":
            self.copy(args[0], args[1] - RAM_BASE, args[2])
        elif command == "M":
            self.compare(args[0], args[1] - RAM_BASE, args[2])
        elif command == "G":
            with open(self.flash_file, "wb") as f:
                f.write(self.flash)
            self.start_receiver()
        else:
            self.send(INVALID_COMMAND)

    def erase(self, sectors):
        if not self.unlocked or not set(sectors) <= self.prepared:
            self.send(SECTOR_NOT_PREPARED)
            return
        for sector in sectors:
            start = SECTOR_STARTS[sector]
            self.flash[start:start + SECTOR_SIZES[sector]] = b"\xff" * SECTOR_SIZES[sector]
        self.prepared -= set(sectors)
        self.send(SUCCESS)

    def copy(self, flash, ram, count):
        sectors = set(range(sector_of(flash), sector_of(flash + count - 1) + 1))
        if not self.unlocked or not sectors <= self.prepared:
            self.send(SECTOR_NOT_PREPARED)
            return
        # Programming flash can only clear bits: what was not erased stays partly set.
        for i in range(count):
            self.flash[flash + i] &= self.ram[ram + i]
        self.prepared -= sectors
        self.send(SUCCESS)

    def compare(self, flash, ram, count):
        same = self.flash[flash:flash + count] == self.ram[ram:ram + count]
        self.send(SUCCESS if same else COMPARE_ERROR)

    def data_line(self, line):
        w = self.writing
        if w["lines"] == LINES_PER_CHECKSUM or w["done"] + len(w["group"]) >= w["count"]:
            # A checksum line: the sum of the group's bytes. A wrong one drops the group.
            if line.isdigit() and int(line) == sum(w["group"]):
                start = w["offset"] + w["done"]
                self.ram[start:start + len(w["group"])] = w["group"]
                w["done"] += len(w["group"])
                self.send("OK")
            else:
                self.send("RESEND")
            w["group"], w["lines"] = bytearray(), 0
            if w["done"] >= w["count"]:
                self.writing = None
            return
        if self.line_error:
            line, self.line_error = line[0] + chr(ord(line[1]) ^ 1) + line[2:], False
        values = [(ord(c) - 0x20) & 0x3F for c in line]
        decoded = bytearray()
        for i in range(1, len(values) - 3, 4):
            group = (values[i] << 18) | (values[i + 1] << 12) | (values[i + 2] << 6) | values[i + 3]
            decoded += group.to_bytes(3, "big")
        w["group"] += decoded[:values[0]]
        w["lines"] += 1


def main():
    args = [a for a in sys.argv[1:] if not a.startswith("--")]
    if not args:
        sys.exit("usage: zr6_device.py PORT [FLASH_FILE] [--boot-loader] [--line-error]")
    port = args[0]
    flash_file = args[1] if len(args) > 1 else "zr6-flash.bin"
    master, slave = pty.openpty()
    tty.setraw(slave)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    device = ZR6(master, flash_file, "--boot-loader" in sys.argv, "--line-error" in sys.argv)
    pending = b""
    try:
        while True:
            pending += os.read(master, 4096)
            *lines, pending = pending.split(b"\r")
            for line in lines:
                device.line(line.replace(b"\n", b"").decode("ascii", "replace"))
    finally:
        os.remove(port)


if __name__ == "__main__":
    main()
