#!/usr/bin/env python3
"""Stand-in for the radio modem on the other end of the serial cable (a device: stubs/, not part of the program).

It opens a pseudo-terminal, links its slave at LINK and plays the modem on the master side:
AT commands in command mode, the +++ escape (with an optional login password) in data mode,
and the firmware upload (at&u0..at&u3) in CRC16-checked packets. Bytes sent at another rate
than its own are ignored, as a real modem sees noise. Runs until it is killed.
"""
import argparse
import os
import pty
import select
import signal
import sys
import termios
import time
import tty

RATES = {termios.B9600: 9600, termios.B115200: 115200}
PACKET = 256
FRAME = 4 + PACKET + 2


def crc16(data):
    """CRC-16/XMODEM, as the program sends it with each packet."""
    crc = 0
    for byte in data:
        crc ^= byte << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc


class Modem:
    def __init__(self, args, master, slave):
        self.args, self.master, self.slave = args, master, slave
        self.rate = args.baud
        self.command = not args.data
        self.s102 = False
        self.line = b''
        self.attempts = 0        # > 0 while a login password is awaited
        self.upload = None       # bytes of the upload in progress, None outside at&u1
        self.packets = []
        self.whole = False
        self.flash_at = None
        self.pluses = 0
        self.last = time.monotonic()

    def send(self, text):
        os.write(self.master, text.encode('latin-1'))

    def program_rate(self):
        return RATES.get(termios.tcgetattr(self.slave)[5])

    def received(self, data):
        now = time.monotonic()
        if self.program_rate() != self.rate:
            return  # noise
        if self.command:
            self.on_command_bytes(data)
        else:
            for byte in data:
                if byte == ord('+') and (self.pluses > 0 or now - self.last >= 1.0) and self.pluses < 3:
                    self.pluses += 1
                else:
                    self.pluses = 0
                self.last = now
        self.last = now

    def tick(self):
        now = time.monotonic()
        if not self.command and self.pluses == 3 and now - self.last >= 0.5:
            self.pluses = 0
            self.command = True
            if self.args.password:
                self.attempts = 3
                self.prompt()
            else:
                self.send('\r\nOK\r\n')
        if self.flash_at and now >= self.flash_at:
            self.flash_at = None
            self.flash()

    def prompt(self):
        self.send('\r\nAttempts left : %d\r\nLogin Password: ' % self.attempts)

    def on_command_bytes(self, data):
        if self.upload is not None:
            self.upload += data
            self.on_upload()
            return
        self.line += data
        while b'\r' in self.line:
            line, self.line = self.line.split(b'\r', 1)
            line = line.replace(b'\n', b'').decode('latin-1')
            if self.attempts:
                self.login(line)
            else:
                self.send(line + '\r\n')
                self.at(line.strip().lower())
            if self.upload is not None:
                self.upload, self.line = self.line, b''
                self.on_upload()
                return

    def login(self, password):
        if password == self.args.password:
            self.attempts = 0
            self.send('\r\nOK\r\n')
            return
        self.attempts -= 1
        if self.attempts:
            self.prompt()
        else:
            self.send('\r\nLogin failed\r\n')
            self.command = False

    def at(self, command):
        if command == 'at':
            self.send('OK\r\n')
        elif command == 'ati1':
            self.send(self.args.model + '\r\nOK\r\n')
        elif command == 'ati3':
            self.send(self.args.version + '\r\nOK\r\n')
        elif command == 'ats102=1':
            self.s102 = True
            self.send('OK\r\n')
        elif command == 'ata':
            self.command = False
            if self.s102:
                self.rate = 115200
        elif command == 'at&u0':
            self.packets, self.whole = [], False
            self.send('OK\r\n')
        elif command == 'at&u1':
            self.packets, self.whole = [], False
            self.upload = b''
        elif command in ('at&u2', 'at&u3') and self.whole:
            self.send('OK\r\n')
            if command == 'at&u3':
                self.flash_at = time.monotonic() + 1.0
        else:
            self.send('ERROR\r\n')

    def on_upload(self):
        while len(self.upload) >= 2:
            head = self.upload[:2]
            if head == b':E':
                self.whole = bool(self.packets)
                self.upload, self.line = None, self.upload[2:]
                return
            if head != b':D':
                self.upload_error()
                return
            if len(self.upload) < FRAME:
                return
            frame, self.upload = self.upload[:FRAME], self.upload[FRAME:]
            number = frame[2] << 8 | frame[3]
            data = frame[4:4 + PACKET]
            if number != len(self.packets) or crc16(data) != (frame[-2] << 8 | frame[-1]):
                self.upload_error()
                return
            self.packets.append(data)
            self.send('.')

    def upload_error(self):
        self.send('ERROR\r\n')
        self.upload, self.packets, self.whole = None, [], False

    def flash(self):
        image = b''.join(self.packets)
        if self.args.out:
            with open(self.args.out, 'wb') as f:
                f.write(image)
        self.send('$FLASH UPGRADE MSG START$\r\nFirmware upgraded: %d packets, %d bytes, checksum %04X\r\n'
                  '$FLASH UPGRADE MSG END$\r\nOK\r\n' % (len(self.packets), len(image), crc16(image)))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('link', help='path to link the pseudo-terminal at, e.g. /tmp/ttyMODEM')
    parser.add_argument('--baud', type=int, choices=(115200, 9600), default=115200, help='starting serial rate')
    parser.add_argument('--data', action='store_true', help='start in data mode (default: command mode)')
    parser.add_argument('--password', help='login password asked for after +++')
    parser.add_argument('--model', default='p900', help='the ati1 answer')
    parser.add_argument('--version', default='1.06', help='the ati3 answer')
    parser.add_argument('--out', help='file to write the received image to')
    args = parser.parse_args()

    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.link):
        os.remove(args.link)
    os.symlink(os.ttyname(slave), args.link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    modem = Modem(args, master, slave)
    try:
        while True:
            if select.select([master], [], [], 0.02)[0]:
                modem.received(os.read(master, 4096))
            modem.tick()
    finally:
        os.remove(args.link)


if __name__ == '__main__':
    main()
