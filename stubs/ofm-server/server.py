#!/usr/bin/env python3
"""Stand-in for the fiscal data server that the plug-in uploads to (OfmClientDriver).

A frame is the sync byte 0x46, a 4-byte big-endian length, then the data. The ServerCommandCode that
the card put at offset 4 of its reply tells what the data is: a transaction is kept and acknowledged;
a closed session is kept and answered with the 151 bytes that the card takes in BatchRegistered. A
refusal is 6 data bytes whose fifth is the ServerErrorCode. Bound to loopback; state in memory.
"""
import argparse
import hashlib
import socketserver
import struct

SYNC = 0x46
CMD_TRANSACTION, CMD_BATCH, CMD_BATCH_EX = 1, 2, 3
ERROR_UNKNOWN_COMMAND, ERROR_BATCH_IS_NOT_CLOSED = 1, 6
LEVELS = {"simple": 0, "normal": 1, "detailed": 2}


def sign(data):
    return b"".join(hashlib.sha256(b"ofm-server" + bytes([i]) + data).digest() for i in range(4))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True

    def __init__(self, address, detail_level):
        super().__init__(address, Handler)
        self.detail_level = detail_level
        self.transactions = []
        self.sessions = []

    def answer(self, data):
        command = data[4] if len(data) > 9 else None
        if command == CMD_TRANSACTION:
            self.transactions.append(data)
            print(f"transaction {int.from_bytes(data[5:9], 'big')} of device {int.from_bytes(data[0:4], 'big')} kept", flush=True)
            return data[:9] + hashlib.sha256(data).digest()[:16]
        if command in (CMD_BATCH, CMD_BATCH_EX):
            if data[9] != 1:
                return refusal(ERROR_BATCH_IS_NOT_CLOSED)
            self.sessions.append(data)
            print(f"session {int.from_bytes(data[5:9], 'big')} of device {int.from_bytes(data[0:4], 'big')} kept", flush=True)
            reply = data[:9] + bytes(13) + bytes([self.detail_level])
            return reply + sign(reply)
        return refusal(ERROR_UNKNOWN_COMMAND)


def refusal(code):
    return bytes(4) + bytes([code, 0])


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            header = self.receive(5)
            if header is None or header[0] != SYNC:
                return
            data = self.receive(struct.unpack(">I", header[1:5])[0])
            if data is None:
                return
            reply = self.server.answer(data)
            self.request.sendall(bytes([SYNC]) + struct.pack(">I", len(reply)) + reply)

    def receive(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=17011)
    parser.add_argument("--detail-level", choices=LEVELS, default="normal",
                        help="the detail level that the server gives the module with each registered session")
    args = parser.parse_args()
    with Server(("127.0.0.1", args.port), LEVELS[args.detail_level]) as server:
        print(f"fiscal data server on 127.0.0.1:{args.port}", flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()
