#!/usr/bin/python3
"""Stand-in for one pipette (the device the Nimbus library talks to), plugged into this machine.

USB:        pipette.py [COM<n>]
    owns a pseudo-terminal, links it as ./COM<n> (default: the first free number from 3) and writes
    ./COM<n>.pnp with the Name and PNPDeviceID Windows' device manager would show.
Bluetooth:  pipette.py --bluetooth <ADDRESS> [COM<n>]
    listens on a loopback TCP port written to ./<ADDRESS>.rfcomm, writes ./COM<n>.pnp with a BTHENUM
    id and the paired name in Mono's registry (HKLM ...\\BTHPORT\\Parameters\\Devices\\<address>).
    "off" on stdin switches it off (the paired port stays, .rfcomm goes), "on" back on.
--serial <S> sets its serial number (default PS<pid>): two stand-ins with one serial play one
pipette on two links.
--store <DIR> keeps its files in DIR across runs (plugged in again with the same --serial it is the
same pipette); --fw <version> sets its running firmware (see KeptPipette).
PegApp:     pipette.py --stdio     (used by stubs/PegApp) the shell over stdin/stdout.
It keeps a small file store in memory and answers the pipette's shell (SB01FE detection and login,
rtc, version, bootver, current meas, fsys save/load/del/delcal/delprog, sound load, flashboot,
reboot), the service boot of its boot ROM (after a reboot with the PC at 115200 baud) and the
bootloader's binary image loads, and what the tray program asks: tfc ping/metadata/programs/unlink/
delprog, fsys cleardialog, dialogs written to ramfile/dialog (answered "dialog:<id> open"), programs
written to ramfile/program and deleted through ramfile/delprog (then the events startwindow, deleted,
unlinked). Its metadata comes from its state and stored files (/deviceid.xml, /serial.xml,
user<n>/userpid.xml). Lines on stdin steer it: "mute <text>" leaves commands containing <text>
unanswered, "unmute" ends that, "event <text>" sends "tfc: event: <text>" (e.g. "event signin",
"event error: 12:"), "answer ok|cancel|close|busy" answers the open dialog, "quit" unplugs it.
On stdout it tells "ready COM<n>", "logout" (SB01FE logout) and "dialog <id> <title>: <note>" per
dialog shown. It removes its files on exit (also on SIGTERM/SIGINT). The pty needs ptyshim.so
preloaded into the program that opens COM<n>.
"""
import base64, os, pty, re, select, signal, socket, sys, termios, threading, time, tty, zlib

CRLF = b"\r\n"
MODEL = "E1-ClipTip"   # the model string the tray keeps paired Bluetooth names by
SLOTS = 3              # user slots; slot n keeps its files under user<n>/
REGISTRY = "/etc/mono/registry/LocalMachine/system/currentcontrolset/services/bthport/parameters/devices/"


class Link:
    """Byte stream to the PC, with a read buffer. On a pty, the PC closing the port shows as the
    line speed dropping to 0 (ptyshim.so does that, as an adapter drops DTR); on TCP as EOF."""

    def __init__(self, rfd, wfd, accept=None, pty_master=False):
        self.rfd, self.wfd, self.accept, self.pty = rfd, wfd, accept, pty_master
        self.buf = bytearray()
        self.up = True
        self.hangup = lambda: None

    def baud(self):
        return termios.tcgetattr(self.rfd)[5] if self.pty else None

    def fill(self, timeout=None):
        end = None if timeout is None else time.time() + timeout
        while not select.select([self.rfd], [], [], 0.2)[0]:
            if self.pty and (self.baud() != termios.B0) != self.up:
                self.up = not self.up
                if not self.up:
                    self.hangup()
            if end is not None and time.time() > end:
                return False
        try:
            data = os.read(self.rfd, 65536)
        except OSError:
            data = b""
        if not data:
            if self.accept:
                self.hangup()
                os.close(self.rfd)
                self.rfd = self.wfd = self.accept()
            elif not self.pty:
                sys.exit(0)   # stdin closed: PegApp has gone
            else:
                time.sleep(0.05)
        self.buf += data
        return True

    def peek(self):
        while not self.buf:
            self.fill()
        return self.buf[0]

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
        try:
            while data:
                data = data[os.write(self.wfd, data):]
        except OSError:
            pass   # the PC went away

    def drain(self):
        self.buf.clear()
        while self.fill(0):
            self.buf.clear()


def checksum(body):
    return 0xFF ^ (sum(body) & 0xFF)


def read_records(read):
    """Binary S-records (B3 cnt addr4 data ck ... B7 cnt [addr4] ck) -> ([(address, data)], jump, ok)."""
    areas, ok = [], True
    while True:
        head = read(2)
        body = head and read(head[1])
        if not body:
            return areas, None, False
        ok = ok and checksum(head[1:] + body[:-1]) == body[-1]
        if head[0] == 0xB7:
            return areas, int.from_bytes(body[:-1], "big") if head[1] == 5 else 0, ok
        if head[0] != 0xB3:
            return areas, None, False
        areas.append((int.from_bytes(body[:4], "big"), body[4:-1]))


class Pipette:
    def __init__(self, link, serial):
        self.link = link
        link.hangup = self.hangup
        self.serial = serial
        self.files = {}          # device path -> bytes
        self.mode = "application"
        self.logged_in = False
        self.rtc = None
        self.bootver = 3
        self.fw = "1.30.0.100"   # the running firmware; a reboot starts the one in FW0
        self.loaded = []         # images loaded to RAM since the service boot
        self.muted = []
        self.cpuid = " ".join("%08X" % zlib.crc32((serial + str(i)).encode()) for i in range(3))
        self.curruser = 1
        self.dialog = None       # (id, xml) of the dialog on screen
        self.lock = threading.Lock()

    def send(self, text):
        log(">> " + text)
        with self.lock:
            self.link.write(text.encode("latin-1") + CRLF)

    def run(self):
        while True:
            if self.mode == "bootloader" and self.link.peek() in (0xB3, 0xB7):
                self.load_image()
                continue
            line = self.link.readline()
            log("<< " + line)
            if line.strip() and not any(m in line for m in self.muted):
                try:
                    self.command(line)
                except ValueError:
                    self.send("e1shell: bad arguments: " + line)

    def hangup(self):
        """The PC closed the port: the shell session ends."""
        if self.logged_in:
            self.logged_in = False
            self.send("e1shell: logout")

    def command(self, line):
        words = line.split()
        cmd, args = " ".join(words[:2]), words[2:]
        if self.mode == "bootloader":
            self.send("Bootloader ready" if line == "SB01FE" else "Bootloader: unknown command " + line)
        elif line == "SB01FE":
            self.send("Device in application mode")
        elif words[0] == "SB01FE":
            self.logged_in = words[1:] != ["logout"]
            if not self.logged_in:
                print("logout", flush=True)
        elif not self.logged_in:
            self.send("e1shell: login required")
        elif cmd == "rtc set" and len(args) == 6:
            self.rtc = tuple(int(a) for a in args)
        elif cmd == "rtc setvalid":
            pass
        elif line == "version":
            self.send("version: serial: " + self.serial)
            self.send("version: fw: " + self.fw)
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
        elif cmd == "tfc ping" and len(args) == 1:
            self.send("tfc: pong")
        elif line == "tfc metadata":
            self.metadata()
        elif line == "tfc programs":
            self.send("tfc: programs: begin")
            for path, name, typ, quick in self.programs():
                self.send('tfc: programs: %s: %s %s: "%s"' % (path, "q:" if quick else "-", typ, name))
            self.send("tfc: programs: end")
        elif cmd == "tfc unlink" and len(args) == 1:
            self.delete("user%s/userpid.xml" % args[0])
            self.delete("user%s/user.pfx" % args[0])
            self.send("tfc: event: unlinked")
        elif cmd == "tfc delprog":
            self.delete_program(line.split('"')[1] if line.count('"') == 2 else "")
        elif cmd == "fsys cleardialog":
            self.dialog = None
        elif cmd == "sound load" and len(args) == 2:
            found = args[0].isdigit() and norm(args[1]) in self.files
            self.send("sound %s: %s %s" % (args[0], args[1], "Loaded" if found else "Failed"))
        elif line == "flashboot":
            self.flashboot()
        elif line in ("reboot", "reset"):
            self.reboot()
        elif cmd == "fsys save" and len(args) == 2 and args[1].isdigit():
            self.save(norm(args[0]), int(args[1]))
        elif cmd == "fsys save" and len(args) == 3 and args[1].isdigit():
            self.take(norm(args[0]), int(args[1]), args[2])
        elif cmd == "fsys load" and len(args) == 1:
            self.load(norm(args[0]))
        else:
            self.send("e1shell: unknown command: " + line)

    def delete(self, path):
        path = norm(path)
        gone = [p for p in self.files if p == path or p.startswith(path + "/")]
        for p in gone:
            del self.files[p]
        return bool(gone)

    def reboot(self):
        """Restarts: RAM files (ramfile/...) and the login are gone, input during boot is lost.
        The boot ROM enters service boot when the PC's line runs at 115200 baud during the boot (1 s)."""
        self.logged_in = False
        self.delete("ramfile")
        for _ in range(20):
            time.sleep(0.05)
            if self.link.baud() == termios.B115200:
                return self.service_boot()
        self.link.drain()
        self.mode = "application"
        m = re.search(rb"<firmware>([^<]*)</firmware>", self.files.get("FW0/version.xml", b""))
        if m and "FW0/iram.bin" in self.files and "FW0/eram.bin" in self.files:
            self.fw = m.group(1).decode()

    def service_boot(self):
        """Boot ROM: announces '5' until 'A', answers 'U3' with 'R' (not while "U3" is muted), then
        takes start address and size (4 bytes each, little-endian) and the image, and runs it as
        the bootloader."""
        self.link.drain()
        for _ in range(100):
            self.link.write(b"5")
            if self.link.read(1, 0.2) == b"A":
                break
        else:
            return self.reboot()
        self.link.write(b"5")
        if self.link.read(2, 5) != b"U3":
            return self.reboot()
        if any(m in "U3" for m in self.muted):   # unanswered: boots again once the PC has given up
            while self.link.baud() == termios.B115200:
                time.sleep(0.05)
            return Pipette.reboot(self)
        self.link.write(b"R")
        head = self.link.read(8, 5)
        image = head and self.link.read(int.from_bytes(head[4:], "little"), 10)
        if image is None:
            return self.reboot()
        log("service boot: image of %d bytes at 0x%X" % (len(image), int.from_bytes(head[:4], "little")))
        self.loaded = [image]
        self.mode = "bootloader"

    def load_image(self):
        """Bootloader: a binary S-record image into RAM. The first one after the RAM loader is the
        external memory loader; the next is the firmware, which then runs."""
        areas, jump, ok = read_records(lambda n: self.link.read(n, 5))
        ok = ok and jump is not None and bool(areas)
        if ok:
            self.loaded.append(areas)
        self.send("Image %d load %s" % (len(self.loaded) - 1, "ok" if ok else "error"))
        if ok and len(self.loaded) > 2:
            time.sleep(0.5)
            self.mode = "application"

    def flashboot(self):
        """Programs the boot loaders kept in BOOT/ (binary S-record files) into the boot sectors."""
        boot = [d for p, d in self.files.items() if p.startswith("BOOT/")]
        if not boot or not all(read_records(Reader(d).read)[2] for d in boot):
            return self.send("Bootinfo error")
        self.bootver += 1
        self.send("Bootinfo flashed.")

    def save(self, path, size):
        """fsys save: RTR, then binary S-records holding the file from address 0."""
        self.send("fsys: save: RTR " + path)
        areas, jump, ok = read_records(lambda n: self.link.read(n, 10))
        data = bytearray()
        for addr, chunk in areas:
            ok = ok and addr == len(data)
            data += chunk
        if not ok or len(data) != size:
            return self.send("fsys: save: error %s %d of %d bytes" % (path, len(data), size))
        self.files[path] = bytes(data)
        self.send("fsys: save: file %s %d saved" % (path, size))
        self.received(path, bytes(data).decode("utf-8", "replace"))

    def received(self, path, text):
        """Files the tray writes to RAM are acted on: a dialog is shown, a program is stored in
        PROG/, a delprog file deletes the program it names."""
        if path.startswith("ramfile/dialog/"):
            self.dialog = (field(text, "dialog") or "-1", text)
            print("dialog %s %s: %s" % (self.dialog[0], field(text, "title"), field(text, "note")), flush=True)
            self.send("dialog:%s open" % self.dialog[0])
        elif path.startswith("ramfile/program/"):
            n = 1 + max([int(p[5:-4]) for p in self.files if re.fullmatch(r"PROG/\d+\.prg", p)] or [0])
            self.files["PROG/%d.prg" % n] = self.files.pop(path)
            self.send("tfc: event: startwindow")
        elif path.startswith("ramfile/delprog/"):
            self.delete_program(latin(field(text, "name") or ""))

    def delete_program(self, name):
        gone = [p for p, n, _, _ in self.programs() if n == name]
        for p in gone:
            del self.files[p]
        if gone:
            self.send("tfc: event: deleted")
        else:
            self.send("tfc: event: error: 4:")   # TFC_ERROR_REMOTE_PROGRAM_MISSING_PROGRAM

    def programs(self):
        """(path, name, type, quick use) of each program in PROG/; a program file is XML with
        <name value=..>, optionally <type value=..> and <quickuse value="1">."""
        for p in sorted(self.files):
            if p.startswith("PROG/"):
                text = self.files[p].decode("utf-8", "replace")
                yield (p, latin(field(text, "name") or os.path.basename(p)), field(text, "type") or "pipetting",
                       field(text, "quickuse") == "1")

    def metadata(self):
        """The tfc metadata block, from the state and the stored files."""
        def stored(path, tag):
            return field(self.files.get(path, b"").decode("utf-8", "replace"), tag)
        m = re.search(r"<deviceId>([^<]+)</deviceId>", self.files.get("deviceid.xml", b"").decode("latin-1"))
        lines = ["begin", "serialNumber: " + self.cpuid,
                 "secSerialNumber: " + (stored("serial.xml", "serial") or self.serial),
                 "fwVersion: " + self.fw, "hwVersion: 2", "deviceId: " + (m.group(1) if m else "null"),
                 "currmodel: 1", "curruser: %d" % self.curruser, "curruserpath: user%d" % self.curruser,
                 "productCode: 4672110"]
        for n in range(1, SLOTS + 1):
            pid = re.search(r"<principalId>([^<]+)</principalId>",
                            self.files.get("user%d/userpid.xml" % n, b"").decode("latin-1"))
            lines += ["slot: %d" % n, 'pname: "%s"' % latin("%s %s" % (MODEL, self.serial)),
                      'user: "%s"' % latin("User %d" % n), "principalId: " + (pid.group(1) if pid else "null")]
        for line in lines + ["end"]:
            self.send("tfc: metadata: " + line)

    def take(self, folder, size, local):
        """PegApp's fsys save: the PC program reads the local file itself."""
        local = local.replace("\\", "/")
        try:
            data = open(local, "rb").read()
        except OSError:
            data = None
        path = norm(folder + "/" + os.path.basename(local))
        if data is None or len(data) != size:
            return self.send("fsys: save: error " + path)
        self.files[path] = data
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


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def read(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk if len(chunk) == n else None


def log(text):
    if os.environ.get("PIPETTE_LOG"):
        with open(os.environ["PIPETTE_LOG"], "a") as f:
            f.write("%.3f %s\n" % (time.time() % 1000, text))


def field(xml, tag):
    """The value="..." of the first <tag> element, None without one."""
    m = re.search(r"<%s\s+value\s*=\s*\"([^\"]*)\"" % tag, xml)
    return m and m.group(1)


def latin(text):
    """UTF-8 bytes as one character each, as the pipette prints names."""
    return text.encode("utf-8").decode("latin-1")


def norm(path):
    return "/".join(p for p in path.replace("\\", "/").split("/") if p)


def control(pipette, quit):
    for line in sys.stdin:
        word, _, rest = line.strip().partition(" ")
        if word == "mute":
            pipette.muted.append(rest)
        elif word == "unmute":
            pipette.muted.clear()
        elif word == "event":
            pipette.send("tfc: event: " + rest)
        elif word == "answer" and pipette.dialog:
            pipette.send("dialog:%s %s" % (pipette.dialog[0], rest))
            if rest in ("ok", "cancel", "close"):
                pipette.dialog = None
        elif word in ("off", "on") and pipette.rfcomm:
            # Bluetooth: a pipette switched off keeps its paired port, but nobody answers on it
            if word == "on":
                with open(pipette.rfcomm[0], "w") as f:
                    f.write(pipette.rfcomm[1])
            elif os.path.exists(pipette.rfcomm[0]):
                os.remove(pipette.rfcomm[0])
                if pipette.link.rfd >= 0:
                    socket.socket(fileno=os.dup(pipette.link.rfd)).shutdown(socket.SHUT_RDWR)
        elif word == "quit":
            break
    else:
        return  # stdin closed (e.g. started in the background): keep running
    quit()


# --- A pipette kept across unplugging, and the firmware a reboot starts (the tray's cloud jobs) ---

class Flash(dict):
    """The pipette's files kept in a folder (--store DIR), so a pipette unplugged and plugged in
    again keeps them, and the tester sees what the PC wrote. RAM files (ramfile/...) are not kept."""

    def __init__(self, folder):
        super().__init__()
        self.folder = folder
        for top, _, names in os.walk(folder):
            for n in names:
                path = os.path.join(top, n)
                dict.__setitem__(self, os.path.relpath(path, folder), open(path, "rb").read())

    def __setitem__(self, path, data):
        dict.__setitem__(self, path, data)
        if not path.startswith("ramfile/"):
            os.makedirs(os.path.dirname(os.path.join(self.folder, path)), exist_ok=True)
            with open(os.path.join(self.folder, path), "wb") as f:
                f.write(data)

    def __delitem__(self, path):
        dict.__delitem__(self, path)
        if os.path.isfile(os.path.join(self.folder, path)):
            os.remove(os.path.join(self.folder, path))

    def pop(self, path):
        data = self[path]
        del self[path]
        return data


class KeptPipette(Pipette):
    """Options: --store <DIR> (Flash; its curruser.xml <curruser value="n"/> names the signed-in
    user slot), --fw <version> (the running firmware). On USB a reboot drops it off the bus for 2 s,
    as a real one re-enumerates. A reboot starts FW0 only when its images are not empty; after
    an update (release.xml, written last) it reports the version as the update package names it:
    <release>.<firmware>.<model>.<model version>."""

    def __init__(self, link, serial, args, port):
        super().__init__(link, serial)
        self.port = port
        store = option(args, "--store")
        if store:
            self.files = Flash(store)
            self.curruser = int(field(self.files.get("curruser.xml", b"").decode(), "curruser") or 1)
        self.fw = option(args, "--fw") or self.fw

    def reboot(self):
        fw = self.fw
        if self.port and self.link.baud() != termios.B115200:
            os.rename(self.port + ".pnp", self.port + ".pnp.off")
            threading.Timer(2, os.rename, (self.port + ".pnp.off", self.port + ".pnp")).start()
        super().reboot()
        if self.mode != "application":
            return
        if not (self.files.get("FW0/iram.bin") and self.files.get("FW0/eram.bin")):
            self.fw = fw
        elif "release.xml" in self.files:
            text = lambda path: self.files.get(path, b"").decode("latin-1")
            m = re.search(r"<firmware>(\d)\.(\d+)", text("FW0/version.xml"))
            self.fw = "%s.%s.%03d.%03d" % (field(text("release.xml"), "version"),
                                           m.group(1) + m.group(2).rjust(2, "0") if m else "000", 1,
                                           int(field(text("model1/model.xml"), "version") or 0))


def option(args, name):
    return args[args.index(name) + 1] if name in args[:-1] else None


def main():
    args = sys.argv[1:]
    serial = option(args, "--serial") or "PS%06d" % (os.getpid() % 1000000)
    if args == ["--stdio"]:
        pipette = Pipette(Link(0, 1), serial)
        pipette.logged_in = True   # PegApp plays the pipette on the PC itself: no login
        return pipette.run()
    address = (option(args, "--bluetooth") or "").upper() or None
    names = [a for a in args if a.startswith("COM")] or ["COM%d" % n for n in range(3, 256)]
    made = []

    def quit(*_):
        for f in made:
            if os.path.isdir(f):
                os.remove(f + "/values.xml")
                os.rmdir(f)
            elif os.path.lexists(f):
                os.remove(f)
        os._exit(0)

    signal.signal(signal.SIGTERM, quit)
    signal.signal(signal.SIGINT, quit)
    if address:
        server = socket.socket()
        server.bind(("127.0.0.1", 0))
        server.listen(1)
        link = Link(-1, -1, accept=lambda: server.accept()[0].detach())
        target = "%d" % server.getsockname()[1]
        pnp = "Standard Serial over Bluetooth link (%s)", \
              "BTHENUM\\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\\7&1D80ECD3&0&" + address + "_C00000000"
    else:
        master, slave = pty.openpty()   # the slave stays open here, so the master never hangs up
        tty.setraw(slave)
        link = Link(master, master, pty_master=True)
        target = os.ttyname(slave)
        pnp = "USB Serial Device (%s)", "USB\\VID_0ABE&PID_009A\\" + serial
    for name in names:
        try:   # a port name is taken by its .pnp (a Bluetooth port has no link)
            os.close(os.open(name + ".pnp", os.O_CREAT | os.O_EXCL))
        except FileExistsError:
            continue
        try:
            os.symlink(target, name) if not address else None
            break
        except FileExistsError:
            os.remove(name + ".pnp")
    else:
        sys.exit("pipette: no free port name")
    made += [name + ".pnp"] if address else [name, name + ".pnp"]
    with open(name + ".pnp", "w") as f:
        f.write("Name=%s\nPNPDeviceID=%s\n" % (pnp[0] % name, pnp[1]))
    if address:
        with open(address + ".rfcomm", "w") as f:
            f.write(target)
        made.append(address + ".rfcomm")
        key = REGISTRY + address.lower()
        os.makedirs(key, exist_ok=True)
        made.append(key)
        name_bytes = base64.b64encode(("%s %s\0" % (MODEL, serial)).encode()).decode()
        with open(key + "/values.xml", "w") as f:
            f.write('<values>\n<value name="Name"\ntype="bytearray">%s</value>\n</values>' % name_bytes)
    pipette = KeptPipette(link, serial, args, None if address else name)
    pipette.rfcomm = address and (address + ".rfcomm", target)
    threading.Thread(target=control, args=(pipette, quit), daemon=True).start()
    print("ready " + name, flush=True)
    try:
        if address:
            link.rfd = link.wfd = link.accept()
        pipette.run()
    finally:
        quit()


if __name__ == "__main__":
    main()
