#!/usr/bin/python3
"""Stand-in for one pipette (the device the Nimbus library talks to), plugged into this machine.

USB:  pipette.py [COM<n>]   owns a pseudo-terminal, links it as ./COM<n> (default: the first free
      number from 3) and writes ./COM<n>.pnp with the Name and PNPDeviceID Windows would show.
It keeps a small file store in memory and answers the pipette's shell (SB01FE detection and login,
rtc, version, bootver, current meas, fsys save/load/del/delcal/delprog, sound load, reboot).
Lines on stdin steer it: "mute <text>" leaves commands containing <text> unanswered, "unmute"
ends that, "quit" unplugs it. It removes its files on exit (also on SIGTERM/SIGINT).
The pty needs ptyshim.so preloaded into the program that opens COM<n> (Mono's SerialPort).
"""
import os, pty, re, select, signal, sys, termios, threading, time, tty

CRLF = b"\r\n"


class Link:
    """Byte stream to the PC over one file descriptor, with a read buffer."""

    def __init__(self, fd):
        self.fd = fd
        self.buf = bytearray()

    def fill(self, timeout=None):
        if not select.select([self.fd], [], [], timeout)[0]:
            return False
        try:
            data = os.read(self.fd, 65536)
        except OSError:
            data = b""
        if not data:
            time.sleep(0.05)
        self.buf += data
        return True

    def read(self, n, timeout=None):
        while len(self.buf) < n:
            if not self.fill(timeout):
                return None
        data, self.buf = bytes(self.buf[:n]), self.buf[n:]
        return data

    def readline(self):
        while b"\n" not in self.buf:
            self.fill()
        i = self.buf.index(b"\n")
        line, self.buf = bytes(self.buf[:i]), self.buf[i + 1:]
        # XON/XOFF from the PC's tty are flow control, not text.
        return line.translate(None, b"\r\x11\x13").decode("latin-1")

    def write(self, data):
        while data:
            data = data[os.write(self.fd, data):]

    def drain(self):
        self.buf.clear()
        while self.fill(0):
            self.buf.clear()


def checksum(body):
    return 0xFF ^ (sum(body) & 0xFF)


class Pipette:
    def __init__(self, link, serial):
        self.link = link
        self.serial = serial
        self.files = {}          # device path -> bytes
        self.mode = "application"
        self.logged_in = False
        self.rtc = None
        self.bootver = 3
        self.muted = []

    def send(self, text):
        log(">> " + text)
        self.link.write(text.encode("latin-1") + CRLF)

    def run(self):
        while True:
            line = self.link.readline()
            log("<< " + line)
            if line.strip() and not any(m in line for m in self.muted):
                self.command(line)

    def command(self, line):
        words = line.split()
        cmd, args = " ".join(words[:2]), words[2:]
        if line == "SB01FE":
            self.send("Device in application mode")
        elif words[0] == "SB01FE":
            self.logged_in = words[1:] != ["logout"]
        elif not self.logged_in:
            self.send("e1shell: login required")
        elif cmd == "rtc set" and len(args) == 6:
            self.rtc = tuple(int(a) for a in args)
        elif cmd == "rtc setvalid":
            pass
        elif line == "version":
            self.send("version: serial: " + self.serial)
            self.send("version: fw: " + self.firmware())
        elif line == "bootver":
            self.send("bootver: %d" % self.bootver)
        elif cmd == "current meas" and len(args) == 1:
            ok = args[0].isdigit() and int(args[0]) <= 5000
            self.send("current meas: %s %s" % (args[0], "ok" if ok else "out of range"))
        elif cmd == "fsys del" and len(args) == 1:
            gone = self.delete(args[0])
            self.send("fsys: del: %s %s" % (args[0], "deleted" if gone else "error"))
        elif cmd == "fsys delcal":
            self.delete("CAL")
            self.send("fsys: delcal: deleted")
        elif cmd == "fsys delprog":
            self.delete("PROG")
            self.send("fsys: delprog: deleted")
        elif cmd == "sound load" and len(args) == 2:
            found = args[0].isdigit() and norm(args[1]) in self.files
            self.send("sound %s: %s %s" % (args[0], args[1], "Loaded" if found else "Failed"))
        elif line in ("reboot", "reset"):
            self.reboot()
        elif cmd == "fsys save" and len(args) == 2 and args[1].isdigit():
            self.save(norm(args[0]), int(args[1]))
        elif cmd == "fsys load" and len(args) == 1:
            self.load(norm(args[0]))
        else:
            self.send("e1shell: unknown command: " + line)

    def firmware(self):
        m = re.search(rb"<firmware>([^<]*)</firmware>", self.files.get("FW0/version.xml", b""))
        return m.group(1).decode() if m else "1.30.0.100"

    def delete(self, path):
        path = norm(path)
        gone = [p for p in self.files if p == path or p.startswith(path + "/")]
        for p in gone:
            del self.files[p]
        return bool(gone)

    def reboot(self):
        """Restarts: RAM files (ramfile/...) and the login are gone, input during boot is lost."""
        self.logged_in = False
        self.files = {p: d for p, d in self.files.items() if not p.startswith("ramfile/")}
        time.sleep(1.0)
        self.link.drain()

    def save(self, path, size):
        """fsys save: RTR, then binary S-records (B3 data, B7 end) holding the file from address 0."""
        self.send("fsys: save: RTR " + path)
        data = bytearray()
        ok = True
        while True:
            head = self.link.read(2, 10)
            if head is None:
                return self.send("fsys: save: error timeout " + path)
            body = self.link.read(head[1], 10)
            if body is None:
                return self.send("fsys: save: error timeout " + path)
            ok = ok and checksum(head[1:] + body[:-1]) == body[-1]
            if head[0] == 0xB7:
                break
            if head[0] != 0xB3 or int.from_bytes(body[:4], "big") != len(data):
                ok = False
            data += body[4:-1]
        if not ok or len(data) != size:
            return self.send("fsys: save: error %s %d of %d bytes" % (path, len(data), size))
        self.files[path] = bytes(data)
        self.send("fsys: save: file %s %d saved" % (path, size))

    def load(self, path):
        """fsys load: the stored file as S3 text records from address 0 (an empty file gives one
        record without data, as the PC sends it), then an S7 end record."""
        if path not in self.files:
            return self.send("fsys: load: error " + path)
        data = self.files[path]
        lines = []
        for addr in range(0, max(len(data), 1), 32):
            rec = bytes([len(data[addr:addr + 32]) + 5]) + addr.to_bytes(4, "big") + data[addr:addr + 32]
            lines.append("S3" + (rec + bytes([checksum(rec)])).hex().upper())
        lines.append("S70500000000FA")
        self.link.write(("\r\n".join(lines) + "\r\n").encode())


def log(text):
    if os.environ.get("PIPETTE_LOG"):
        with open(os.environ["PIPETTE_LOG"], "a") as f:
            f.write("%.3f %s\n" % (time.time() % 1000, text))


def norm(path):
    return "/".join(p for p in path.replace("\\", "/").split("/") if p)


def control(pipette, quit):
    for line in sys.stdin:
        word, _, rest = line.strip().partition(" ")
        if word == "mute":
            pipette.muted.append(rest)
        elif word == "unmute":
            pipette.muted.clear()
        elif word == "quit":
            break
    else:
        return  # stdin closed (e.g. started in the background): keep running
    quit()


def main():
    made = []

    def quit(*_):
        for f in made:
            if os.path.lexists(f):
                os.remove(f)
        os._exit(0)

    signal.signal(signal.SIGTERM, quit)
    signal.signal(signal.SIGINT, quit)
    master, slave = pty.openpty()   # the slave stays open here, so the master never hangs up
    tty.setraw(slave)
    serial = "PS%06d" % (os.getpid() % 1000000)
    for name in sys.argv[1:] or ["COM%d" % n for n in range(3, 256)]:
        try:
            os.symlink(os.ttyname(slave), name)
            break
        except FileExistsError:
            continue
    else:
        sys.exit("pipette: no free port name")
    made.append(name)
    with open(name + ".pnp", "w") as f:
        f.write("Name=USB Serial Device (%s)\nPNPDeviceID=USB\\VID_0ABE&PID_009A\\%s\n" % (name, serial))
    made.append(name + ".pnp")
    pipette = Pipette(Link(master), serial)
    threading.Thread(target=control, args=(pipette, quit), daemon=True).start()
    print("ready " + name, flush=True)
    try:
        pipette.run()
    finally:
        quit()


if __name__ == "__main__":
    main()
