#!/usr/bin/env python3
"""Stand-in for a GHI board's serial bootloader (USBizi or EMX), not part of FEZPanel: no board can
be attached here. It serves a pseudo-terminal, linked at LINK (a name Mono's SerialPort lists, such
as /dev/ttyUSB0; making it needs root), answers the bootloader's one-letter commands and moves
firmware and applications with its own XMODEM. It prints what it does, one line each.

Usage: board.py LINK USBizi|EMX [--fault checksum|resend|skip|lateversion|noprompt]
  checksum: as XMODEM receiver, opens with NAK (8-bit checksum) and NAKs the first block once
  resend:   as XMODEM sender, spoils the first block once, then sends it again after its ACK
  skip:     as XMODEM sender, numbers the second block 3 (out of sequence)
  lateversion: answers V with its first character, and the rest of the answer 0.3 s later
  noprompt: never ends an erase: it prints a dot every half second and never the BL prompt
"""
import hashlib, os, pty, select, signal, sys, threading, time, tty

SOH, EOT, ACK, NAK, CAN, SUB = 0x01, 0x04, 0x06, 0x15, 0x18, 0x1A


def crc16(data):
    crc = 0
    for byte in data:
        crc ^= byte << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc.to_bytes(2, 'big')


class Board:
    def __init__(self, fd, chipset, fault):
        self.fd, self.usbizi, self.fault = fd, chipset == 'USBizi', fault
        self.firmware = self.application = None
        self.protected = self.running = self.erasing = False

    def read(self, timeout=10):
        if not select.select([self.fd], [], [], timeout)[0]:
            return None
        return os.read(self.fd, 1)[0]

    def read_bytes(self, count):
        data = bytearray()
        while len(data) < count:
            byte = self.read()
            if byte is None:
                return None
            data.append(byte)
        return bytes(data)

    def write(self, data):
        os.write(self.fd, data.encode() if isinstance(data, str) else bytes(data))

    def receive(self):
        """XMODEM receiver: the data without its trailing padding, or None."""
        checksum = nak_once = self.fault == 'checksum'
        self.write([NAK if checksum else ord('C')])
        data, expected = bytearray(), 1
        while True:
            header = self.read()
            if header is None or header == CAN:
                return None
            if header == EOT:
                self.write([ACK])
                return bytes(data).rstrip(bytes([SUB]))
            if header != SOH:
                continue
            body = self.read_bytes(131 if checksum else 132)
            if body is None:
                return None
            number, block = body[0], body[2:130]
            check = bytes([sum(block) & 0xFF]) if checksum else crc16(block)
            if nak_once or number + body[1] != 255 or body[130:] != check:
                nak_once = False
                self.write([NAK])
                continue
            if number == expected & 0xFF:
                data += block
                expected += 1
            elif number != (expected - 1) & 0xFF:
                self.write([CAN])
                return None
            self.write([ACK])

    def send(self, data):
        """XMODEM sender: True when the receiver has ACKed the end."""
        start = self.read()
        while start not in (ord('C'), NAK, None):
            start = self.read()
        if start is None:
            return False
        blocks = [data[i:i + 128].ljust(128, bytes([SUB])) for i in range(0, len(data), 128)]
        for index, block in enumerate(blocks):
            number = (index + 3 if self.fault == 'skip' and index == 1 else index + 1) & 0xFF
            check = crc16(block) if start == ord('C') else bytes([sum(block) & 0xFF])
            packet = bytes([SOH, number, 255 - number]) + block + check
            if self.fault == 'resend' and index == 0:
                self.write(packet[:-1] + bytes([packet[-1] ^ 0xFF]))
                if self.read() != NAK or not self.transfer(packet):
                    return False
            if not self.transfer(packet):
                return False
        return self.transfer(bytes([EOT]))

    def transfer(self, packet):
        """Sends a block, or EOT, until it is ACKed: ten tries."""
        for _ in range(10):
            self.write(packet)
            answer = self.read()
            if answer == ACK:
                return True
            if answer in (CAN, None):
                return False
        return False

    def keep(self, what, data):
        if data is not None:
            print('%s %d bytes md5 %s' % (what, len(data), hashlib.md5(data).hexdigest()), flush=True)
        return data

    def confirmed(self):
        return self.read() == ord('Y')

    def serve(self):
        while True:
            command = self.read(0.5 if self.erasing else None)
            if command is None:
                self.write('.')
                continue
            command = chr(command)
            if self.running:
                continue
            if command == 'N':
                self.write('Hardware Info: U1\r\nBL' if self.usbizi else 'Hardware Info: EMX\r\nBL')
            elif command == 'V':
                answer = '1.06\r\nBL' if self.usbizi else '1.12\r\nBL'
                if self.fault == 'lateversion':
                    self.write(answer[0])
                    threading.Timer(0.3, self.write, [answer[1:]]).start()
                else:
                    self.write(answer)
            elif command == 'Q':
                self.write('BL')
            elif command == 'E' and self.confirmed():
                self.firmware = None
                time.sleep(0.3)
                self.erasing = self.fault == 'noprompt'
                self.write('Erasing...' if self.erasing else 'Erasing... Done\r\nBL')
                print('firmware erased', flush=True)
            elif command == 'X':
                self.firmware = self.keep('firmware', self.receive()) or self.firmware
            elif command == 'R':
                self.running = True
                print('running firmware', flush=True)
            elif not self.usbizi:
                continue
            elif command == 'D' and self.confirmed():
                self.application, self.protected = None, False
                print('application erased', flush=True)
            elif command == 'P' and self.confirmed():
                self.protected = True
                print('application protected', flush=True)
            elif command == 'L':
                self.application = self.keep('application', self.receive()) or self.application
            elif command == 'G':
                if self.application is None or self.protected:
                    self.read()
                    self.write([CAN])
                    print('application read refused', flush=True)
                elif self.send(self.application):
                    print('application sent', flush=True)


def main():
    link, chipset = sys.argv[1], sys.argv[2]
    fault = sys.argv[4] if len(sys.argv) > 4 and sys.argv[3] == '--fault' else None
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *args: sys.exit(0))
    try:
        print('%s board ready on %s' % (chipset, link), flush=True)
        Board(master, chipset, fault).serve()
    finally:
        os.remove(link)


if __name__ == '__main__':
    main()
