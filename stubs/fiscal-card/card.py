#!/usr/bin/env python3
"""Stand-in for the fiscal module: a smart card with the fiscal applet, in pcscd's virtual reader.

It connects to vpcd (vsmartcard-vpcd's pcscd driver) as the card of reader "Virtual PCD 00 00" and
answers the plug-in's APDUs from its own state, with the byte layouts of src/Serializers/FmPacket.cs.
A stand-in has no real key: its signatures are computed from the data. Its state lives in memory.
"""
import argparse
import datetime
import hashlib
import socket
import struct
import sys
import time

AID = bytes.fromhex("D26800000200")
ATR = bytes.fromhex("3B80800101")
CLA = 0x80
INS_GET_MODULE_INFO, INS_REGISTER, INS_LAST_TRANSACTION, INS_CLOSE_BATCH, INS_GET_BATCH, INS_GET_BATCH_EX, INS_BATCH_REGISTERED = range(1, 8)
# ServerCommandCode: tells the server what the data it gets from the plug-in is.
CMD_TRANSACTION, CMD_BATCH, CMD_BATCH_EX = 1, 2, 3
SW_OK = 0x9000
SW_WRONG_BATCH_ID = 0x9103
SW_WRONG_CARD_UID = 0x9104
SW_WRONG_AMOUNT = 0x910B
SW_WRONG_LENGTH = 0x6700
SW_INS_NOT_SUPPORTED = 0x6D00
SW_CLA_NOT_SUPPORTED = 0x6E00
SW_FILE_NOT_FOUND = 0x6A82
LEVELS = {"simple": 0, "normal": 1, "detailed": 2}


class Refused(Exception):
    def __init__(self, status):
        self.status = status


def u(value, size):
    return value.to_bytes(size, "big")


def dt(value):
    if value is None:
        return bytes(6)
    return bytes([value.year - 2000, value.month, value.day, value.hour, value.minute, value.second])


def parse_dt(data):
    if not any(data):
        return None
    return datetime.datetime(2000 + data[0], data[1], data[2], data[3], data[4], data[5])


class Card:
    def __init__(self, device_number, serial, detail_level, max_sum):
        self.device_number = device_number
        self.serial = serial
        self.detail_level = detail_level
        self.max_sum = max_sum
        self.selected = False
        self.last_transaction_number = 0
        self.last_session_number = 0
        self.type_counters = {}
        self.sessions = []
        self.last_transaction = None

    def sign(self, data):
        key = b"fiscal-card" + u(self.device_number, 4)
        return b"".join(hashlib.sha256(key + bytes([i]) + data).digest() for i in range(4))

    def open_session(self):
        return next((s for s in self.sessions if not s["closed"]), None)

    def find_session(self, number):
        session = next((s for s in self.sessions if s["number"] == number), None)
        if session is None:
            raise Refused(SW_WRONG_BATCH_ID)
        return session

    def totals(self, totals):
        items = sorted(totals.items())
        return bytes([len(items)]) + b"".join(bytes([t]) + u(s, 8) + u(v, 8) + u(c, 4) for t, (s, v, c) in items)

    def module_info(self):
        all_totals = {}
        for session in self.sessions:
            for t, (s, v, c) in session["totals"].items():
                a = all_totals.setdefault(t, [0, 0, 0])
                a[0] += s; a[1] += v; a[2] += c
        serial = self.serial.encode("ascii")
        return (bytes([1, 0]) + u(self.device_number, 4) + bytes([1]) + bytes([len(serial)]) + serial
                + u(self.last_transaction_number, 4) + u(self.last_session_number, 4) + u(self.max_sum, 8)
                + u(0xFFFFFFFF, 4) + bytes([0]) + bytes([len(all_totals)])
                + bytes([len(self.sessions)]) + b"".join(u(s["number"], 4) + bytes([s["closed"]]) for s in self.sessions)
                + self.totals(all_totals) + bytes([self.detail_level]))

    def transaction_record(self, number, of_type, session, kind, total, vat, when):
        return (u(self.device_number, 4) + bytes([CMD_TRANSACTION]) + u(number, 4) + u(of_type, 4) + u(session, 4)
                + bytes([kind]) + u(total, 6) + u(vat, 6) + dt(when) + bytes([0]) + bytes(2))

    def register(self, p1, data):
        if len(data) != (40 if p1 == 1 else 19):
            raise Refused(SW_WRONG_LENGTH)
        kind, total, vat = data[0], int.from_bytes(data[1:7], "big"), int.from_bytes(data[7:13], "big")
        when = parse_dt(data[13:19])
        if kind > 3 or total > self.max_sum:
            raise Refused(SW_WRONG_AMOUNT)
        session = self.open_session()
        if session is None:
            self.last_session_number += 1
            session = {"number": self.last_session_number, "closed": False, "open": datetime.datetime.now().replace(microsecond=0),
                       "close": None, "totals": {}, "records": []}
            self.sessions.append(session)
        self.last_transaction_number += 1
        self.type_counters[kind] = self.type_counters.get(kind, 0) + 1
        totals = session["totals"].setdefault(kind, [0, 0, 0])
        totals[0] += total; totals[1] += vat; totals[2] += 1
        record = self.transaction_record(self.last_transaction_number, self.type_counters[kind], session["number"], kind, total, vat, when)
        session["records"].append(record)
        self.last_transaction = record + self.sign(record)
        if p1 == 1:
            record += data[19:40]
        return record + self.sign(record)

    def close_batch(self, data):
        session = self.open_session()
        if session is None:
            raise Refused(SW_WRONG_BATCH_ID)
        session["closed"] = True
        session["close"] = parse_dt(data[:6]) or datetime.datetime.now().replace(microsecond=0)
        total = sum(s for s, _, _ in session["totals"].values())
        vat = sum(v for _, v, _ in session["totals"].values())
        record = self.transaction_record(self.last_transaction_number, 0, session["number"], 0, total, vat, session["close"]) + bytes(21)
        return record + self.sign(record)

    def batch(self, data, extended):
        if len(data) != 4:
            raise Refused(SW_WRONG_LENGTH)
        session = self.find_session(int.from_bytes(data, "big"))
        record = (u(self.device_number, 4) + bytes([CMD_BATCH_EX if extended else CMD_BATCH]) + u(session["number"], 4)
                  + bytes([session["closed"]]) + dt(session["open"]) + dt(session["close"]) + self.totals(session["totals"]))
        if extended:
            record += hashlib.sha1(b"".join(session["records"])).digest()
        return record + self.sign(record)

    def batch_registered(self, data):
        if len(data) != 151:
            raise Refused(SW_WRONG_LENGTH)
        if int.from_bytes(data[0:4], "big") != self.device_number:
            raise Refused(SW_WRONG_CARD_UID)
        session = self.find_session(int.from_bytes(data[5:9], "big"))
        if not session["closed"]:
            raise Refused(SW_WRONG_BATCH_ID)
        self.sessions.remove(session)
        if data[22] in LEVELS.values():
            self.detail_level = data[22]
        return b""

    def apdu(self, command):
        if len(command) < 4:
            raise Refused(SW_WRONG_LENGTH)
        cla, ins, p1 = command[0], command[1], command[2]
        data = command[5:5 + command[4]] if len(command) > 5 else b""
        if cla == 0x00 and ins == 0xA4:
            self.selected = data == AID
            if not self.selected:
                raise Refused(SW_FILE_NOT_FOUND)
            return b""
        if cla != CLA or not self.selected:
            raise Refused(SW_CLA_NOT_SUPPORTED)
        if ins == INS_GET_MODULE_INFO:
            return self.module_info()
        if ins == INS_REGISTER:
            return self.register(p1, data)
        if ins == INS_LAST_TRANSACTION:
            return self.last_transaction or bytes(39 + 128)
        if ins == INS_CLOSE_BATCH:
            return self.close_batch(data)
        if ins in (INS_GET_BATCH, INS_GET_BATCH_EX):
            return self.batch(data, ins == INS_GET_BATCH_EX)
        if ins == INS_BATCH_REGISTERED:
            return self.batch_registered(data)
        raise Refused(SW_INS_NOT_SUPPORTED)

    def answer(self, command):
        try:
            return self.apdu(command) + u(SW_OK, 2)
        except Refused as refused:
            return u(refused.status, 2)


def receive(sock, size):
    data = b""
    while len(data) < size:
        chunk = sock.recv(size - len(data))
        if not chunk:
            raise ConnectionError("vpcd closed the connection")
        data += chunk
    return data


def serve(card, host, port):
    """One connection to vpcd; returns when vpcd closes it."""
    with socket.create_connection((host, port)) as sock:
        print(f"fiscal card inserted at {host}:{port}", flush=True)
        while True:
            message = receive(sock, struct.unpack(">H", receive(sock, 2))[0])
            if len(message) == 1:
                if message[0] == 4:
                    sock.sendall(struct.pack(">H", len(ATR)) + ATR)
                elif message[0] in (0, 2):
                    card.selected = False
                continue
            reply = card.answer(message)
            sock.sendall(struct.pack(">H", len(reply)) + reply)


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=35963)
    parser.add_argument("--detail-level", choices=LEVELS, default="normal")
    parser.add_argument("--device-number", type=int, default=1001)
    parser.add_argument("--serial", default="UZ-FM-0001001")
    parser.add_argument("--max-sum", type=int, default=100_000_000_00)
    args = parser.parse_args()
    card = Card(args.device_number, args.serial, LEVELS[args.detail_level], args.max_sum)
    while True:
        try:
            serve(card, args.host, args.port)
        except (ConnectionError, OSError) as error:
            print(f"fiscal card: {error}; trying again", file=sys.stderr, flush=True)
            time.sleep(0.5)


if __name__ == "__main__":
    main()
