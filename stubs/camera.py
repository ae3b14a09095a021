#!/usr/bin/env python3
# Stand-in for one camera, a device that is not rebuilt here (see camera.md): its ADB transport on
# ADDRESS:5555, its control port 8888 (accepts and closes), its mDNS answer for _ono._tcp.local and
# its reset button (SIGUSR1). The camera's absolute paths are kept under FOLDER.
# Usage: python3 camera.py ADDRESS NAME FOLDER
import os, queue, signal, socket, struct, subprocess, sys, threading

ADDRESS, NAME, FOLDER = sys.argv[1:4]
SERVICE = b'\x04_ono\x04_tcp\x05local\x00'


def local(path):
    return os.path.join(FOLDER, path.lstrip('/'))


def read(conn, size):
    data = b''
    while len(data) < size:
        part = conn.recv(size - len(data))
        if not part:
            raise EOFError
        data += part
    return data


def serve_adb(conn):
    lock, streams = threading.Lock(), {}

    def send(command, arg0, arg1, data=b''):
        code = struct.unpack('<I', command)[0]
        with lock:
            conn.sendall(struct.pack('<6I', code, arg0, arg1, len(data), sum(data), code ^ 0xFFFFFFFF) + data)

    def run(service, mine, theirs, inbox):
        buffer, acked = bytearray(), [False]

        # Takes the host's next message for this stream: data is gathered and acknowledged.
        def pump():
            command, data = inbox.get()
            if command == b'WRTE':
                buffer.extend(data)
                send(b'OKAY', mine, theirs)
            elif command == b'OKAY':
                acked[0] = True
            else:
                raise EOFError

        def write(data):
            for i in range(0, len(data), 4096):
                acked[0] = False
                send(b'WRTE', mine, theirs, data[i:i + 4096])
                while not acked[0]:
                    pump()

        def take(size):
            while len(buffer) < size:
                pump()
            data = bytes(buffer[:size])
            del buffer[:size]
            return data

        send(b'OKAY', mine, theirs)
        try:
            if service.startswith(b'shell:'):
                words = [local(w) if w.startswith('/') else w for w in service[6:].decode().split()]
                write(subprocess.run(['sh', '-c', ' '.join(words)], cwd=FOLDER, stdout=subprocess.PIPE,
                                     stderr=subprocess.STDOUT).stdout)
            elif service.startswith(b'reboot:'):
                with open(local('/reboots'), 'a') as f:
                    f.write('reboot\n')
            elif service.startswith(b'sync:'):
                while True:
                    request, size = struct.unpack('<4sI', take(8))
                    if request == b'QUIT':
                        break
                    path = take(size).decode()
                    if request == b'STAT':
                        info = os.stat(local(path)) if os.path.exists(local(path)) else None
                        mode = 0 if info is None else 0x41ED if os.path.isdir(local(path)) else 0x81A4
                        write(struct.pack('<4s3I', b'STAT', mode, info.st_size if info else 0, int(info.st_mtime) if info else 0))
                    elif request == b'SEND':
                        target = local(path.rsplit(',', 1)[0])
                        os.makedirs(os.path.dirname(target), exist_ok=True)
                        with open(target, 'wb') as f:
                            while True:
                                kind, size = struct.unpack('<4sI', take(8))
                                if kind != b'DATA':
                                    break
                                f.write(take(size))
                        write(b'OKAY\0\0\0\0')
        except EOFError:
            pass
        send(b'CLSE', mine, theirs)
        streams.pop(mine, None)

    mine = 0
    try:
        while True:
            command, arg0, arg1, size = struct.unpack('<4s3I', read(conn, 24)[:16])
            data = read(conn, size)
            if command == b'CNXN':
                send(b'CNXN', 0x01000000, 4096, b'device::')
            elif command == b'OPEN':
                mine += 1
                streams[mine] = queue.Queue()
                threading.Thread(target=run, args=(data.rstrip(b'\0'), mine, arg0, streams[mine]), daemon=True).start()
            elif arg1 in streams:
                streams[arg1].put((command, data))
    except (EOFError, OSError):
        conn.close()


def listen(port, serve):
    server = socket.create_server((ADDRESS, port))

    def loop():
        while True:
            conn, _ = server.accept()
            threading.Thread(target=serve, args=(conn,), daemon=True).start()
    threading.Thread(target=loop, daemon=True).start()


def name(text):
    return b''.join(bytes([len(label)]) + label.encode() for label in text.split('.')) + b'\0'


def record(owner, kind, data):
    return owner + struct.pack('>HHIH', kind, 1, 120, len(data)) + data


def answer(query):
    # PTR, SRV and A; the PTR's owner points at the question's name (offset 12), as mDNS compresses.
    instance, host = bytes([len(NAME)]) + NAME.encode() + b'\xc0\x0c', name(ADDRESS.replace('.', '-') + '.local')
    return (query[:2] + struct.pack('>5H', 0x8400, 1, 1, 0, 2) + SERVICE + b'\0\x0c\0\x01'
            + record(b'\xc0\x0c', 12, instance) + record(instance, 33, struct.pack('>3H', 0, 0, 8888) + host)
            + record(host, 1, socket.inet_aton(ADDRESS)))


def announce(*_):
    # The reset button: the name, broadcast to UDP 8888 on the camera's /24.
    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as sender:
        sender.setsockopt(socket.SOL_SOCKET, socket.SO_BROADCAST, 1)
        sender.bind((ADDRESS, 0))
        sender.sendto(NAME.encode(), (ADDRESS.rsplit('.', 1)[0] + '.255', 8888))


listen(5555, serve_adb)
listen(8888, lambda conn: conn.close())
signal.signal(signal.SIGUSR1, announce)
mdns = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
mdns.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
mdns.bind(('', 5353))
mdns.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, socket.inet_aton('224.0.0.251') + socket.inet_aton(ADDRESS))
print('ready', flush=True)
while True:
    query, sender = mdns.recvfrom(9000)
    # A query (QR bit clear) for the service from a port of its own gets a unicast answer (RFC 6762 6.7).
    if sender[1] != 5353 and not query[2] & 0x80 and query[12:12 + len(SERVICE)] == SERVICE:
        mdns.sendto(answer(query), sender)
