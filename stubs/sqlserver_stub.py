#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, the database of the Sadr and Mahak label scales: NOT SQL Server.

It speaks just enough TDS 7.4 on 127.0.0.1:PORT for System.Data.SqlClient (Mono's own): prelogin (no
encryption), login (see Usage), SQL batches, RPC sp_executesql with its parameters, result rows and
errors. SQLite does the work: each database named at login is a fresh in-memory SQLite database built from
sqlserver_schema.sql (beside this file) with `dbo` an attached database, and `EXEC dbo.sp_X @a,@b` calls the
Python procedure of that name below. Result columns get the TDS type of the column's declared SQL type.
Usage: python3 sqlserver_stub.py PORT [USER:PASSWORD ...] [ROWS.sql ...]
  With logins given, it refuses others as SQL Server does (error 18456); with none, it lets any in. ROWS.sql files
  (such as sqlserver_sample.sql) are run into each new database after the schema. Standard library only.
"""
import datetime
import decimal
import os
import re
import socketserver
import sqlite3
import struct
import sys
import threading

SCHEMA = open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'sqlserver_schema.sql'), encoding='utf-8').read()
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
EPOCH = datetime.datetime(1900, 1, 1)
KINDS = {'INT': 'int', 'INTEGER': 'int', 'SMALLINT': 'int', 'TINYINT': 'int', 'BIGINT': 'bigint', 'FLOAT': 'float',
         'REAL': 'float', 'DATETIME': 'datetime', 'BIT': 'bit', 'DECIMAL': 'decimal', 'NUMERIC': 'decimal'}
TYPE_INFO = {'int': b'\x26\x04', 'bigint': b'\x26\x08', 'float': b'\x6d\x08', 'datetime': b'\x6f\x08', 'bit': b'\x68\x01',
             'nvarchar': b'\xe7\x40\x1f' + COLLATION}  # decimal: DECIMALN, 17 bytes, precision 38, the column's scale
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x02, 0x10, 0x20

sqlite3.register_adapter(decimal.Decimal, str)
sqlite3.register_adapter(datetime.datetime, lambda d: d.isoformat(' '))


# The Mahak procedures. Each gets the SQLite connection and the EXEC's arguments in order; a cursor it
# returns is sent back as the procedure's result set.
def sp_SetKala(sql, memory_num, host_id, name, price, barcode, is_active, discount, vazni, *flags_and_result):
    """Stores a part (kala) in a scale's (host's) memory place, or updates the part already there."""
    values = (name, price, barcode, is_active, discount, vazni, host_id, memory_num)
    if not sql.execute('UPDATE mKala SET kName=?, kPrice=?, kBarcode=?, kIsActive=?, kDiscount=?, kVazni=?'
                       ' WHERE HostId=? AND kMemoryNumber=?', values).rowcount:
        sql.execute('INSERT INTO mKala (kName, kPrice, kBarcode, kIsActive, kDiscount, kVazni, HostId, kMemoryNumber)'
                    ' VALUES (?,?,?,?,?,?,?,?)', values)


def sp_GetActions(sql, host_id, comm_id, result):
    """Answers a scale's (host's) command; command 1 is its current weight in grams."""
    return sql.execute('SELECT Result FROM mAction WHERE HostId=? AND CommId=?', (host_id, comm_id))


PROCEDURES = {'sp_setkala': sp_SetKala, 'sp_getactions': sp_GetActions}
EXEC = re.compile(r'\s*EXEC(?:UTE)?\s+(?:dbo\.)?(\w+)\s*(.*?)[\s;]*$', re.I | re.S)


class Database:
    """One database: SQLite in memory with the schema, and the declared type of every column by name."""

    def __init__(self):
        self.lock = threading.Lock()
        self.sql = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
        self.sql.execute("ATTACH ':memory:' AS dbo")
        for script in [SCHEMA] + SEEDS:
            self.sql.executescript(script)
        self.types = {}
        for (table,) in self.sql.execute("SELECT name FROM dbo.sqlite_master WHERE type='table'").fetchall():
            for column in self.sql.execute('PRAGMA dbo.table_info(%s)' % table):
                self.types[column[1].lower()] = column[2].upper()

    def run(self, text, params):
        """Runs one statement (or EXEC of a procedure); returns a cursor or None."""
        params = {name.lstrip('@').lower(): value for name, value in params.items()}
        exec_ = EXEC.match(text)
        if not exec_:
            text = re.sub(r'\bISNULL\s*\(', 'IFNULL(', text, flags=re.I)  # T-SQL's ISNULL(a, b) is SQLite's IFNULL
            return self.sql.execute(re.sub(r'@(\w+)', lambda m: '@' + m.group(1).lower(), text), params)
        procedure = PROCEDURES.get(exec_.group(1).lower())
        if procedure is None:
            raise sqlite3.OperationalError("Could not find stored procedure '%s'." % exec_.group(1))
        args = [arg.strip() for arg in exec_.group(2).split(',') if arg.strip()]
        return procedure(self.sql, *[params[a[1:].lower()] if a.startswith('@') else a.strip("'") for a in args])

    def column(self, name, values):
        """The kind of a result column and its scale: from its declared type, or else from its values."""
        declared = self.types.get(name.lower())
        if declared is None:
            value = next((v for v in values if v is not None), '')
            if isinstance(value, float):
                declared = 'FLOAT'
            elif isinstance(value, int):
                declared = 'INT' if -2 ** 31 <= value < 2 ** 31 else 'BIGINT'
            else:
                declared = 'NVARCHAR'
        m = re.match(r'(\w+)(?:\(\s*\d+\s*,\s*(\d+)\s*\))?', declared)
        return KINDS.get(m.group(1), 'nvarchar'), int(m.group(2) or 0)


LOGINS = {}  # user: password, from the command line; with none given, any login is let in
SEEDS = []  # .sql files from the command line, run into each new database after the schema
DATABASES = {}
DATABASES_LOCK = threading.Lock()


def database(name):
    with DATABASES_LOCK:
        if name.lower() not in DATABASES:
            DATABASES[name.lower()] = Database()
        return DATABASES[name.lower()]


# TDS pieces (little-endian unless said otherwise).
def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


def done(kind, status, count=0):
    return struct.pack('<BHHQ', kind, status, 0xC1, count)


def error(message, number=50000, severity=16):
    text = struct.pack('<H', len(message)) + message.encode('utf-16-le')
    return token(0xAA, struct.pack('<iBB', number, 1, severity) + text + b_varchar('sqlserver_stub') + b_varchar('') + struct.pack('<i', 1))


def encode(kind, scale, value):
    """One value of a ROW token."""
    if value is None:
        return b'\xff\xff' if kind == 'nvarchar' else b'\x00'
    if kind in ('int', 'bigint'):
        return struct.pack('<Bi', 4, int(value)) if kind == 'int' else struct.pack('<Bq', 8, int(value))
    if kind == 'float':
        return struct.pack('<Bd', 8, float(value))
    if kind == 'bit':
        return struct.pack('<BB', 1, 1 if value else 0)
    if kind == 'datetime':
        delta = datetime.datetime.fromisoformat(str(value)) - EPOCH
        return struct.pack('<BiI', 8, delta.days, round((delta.seconds + delta.microseconds / 1e6) * 300))
    if kind == 'decimal':
        number = int(decimal.Decimal(str(value)).scaleb(scale).to_integral_value())
        return struct.pack('<BB', 17, 1 if number >= 0 else 0) + abs(number).to_bytes(16, 'little')
    text = str(value).encode('utf-16-le')
    return struct.pack('<H', len(text)) + text


def read_value(data, pos):
    """One RPC parameter's TYPE_INFO and value, as the client binds them; returns (value, next position)."""
    kind = data[pos]
    if kind in (0x26, 0x68, 0x6D, 0x6F):  # INTN, BITN, FLTN, DATETIMN: maximum length, then length and bytes
        size = data[pos + 2]
        raw, pos = data[pos + 3:pos + 3 + size], pos + 3 + size
        if not size:
            return None, pos
        if kind == 0x26:
            return int.from_bytes(raw, 'little', signed=size > 1), pos
        if kind == 0x68:
            return bool(raw[0]), pos
        if kind == 0x6D:
            return struct.unpack('<f' if size == 4 else '<d', raw)[0], pos
        days, ticks = struct.unpack('<iI', raw) if size == 8 else (struct.unpack('<H', raw[:2])[0], struct.unpack('<H', raw[2:])[0] * 18000)
        return EPOCH + datetime.timedelta(days=days, seconds=ticks / 300), pos
    if kind in (0x6A, 0x6C):  # DECIMALN, NUMERICN: length, precision, scale; then length, sign, magnitude
        scale, size = data[pos + 3], data[pos + 4]
        raw, pos = data[pos + 5:pos + 5 + size], pos + 5 + size
        if not size:
            return None, pos
        magnitude = int.from_bytes(raw[1:], 'little')
        return decimal.Decimal(magnitude if raw[0] else -magnitude).scaleb(-scale), pos
    if kind in (0xE7, 0xEF, 0xA7, 0xAF):  # NVARCHAR, NCHAR, VARCHAR, CHAR: maximum length, collation, value
        codec = 'utf-16-le' if kind in (0xE7, 0xEF) else 'cp1252'
        maximum = struct.unpack_from('<H', data, pos + 1)[0]
        pos += 8
        if maximum != 0xFFFF:
            size = struct.unpack_from('<H', data, pos)[0]
            if size == 0xFFFF:
                return None, pos + 2
            return data[pos + 2:pos + 2 + size].decode(codec), pos + 2 + size
        total = struct.unpack_from('<Q', data, pos)[0]  # PLP: total length, then chunks up to a zero one
        pos += 8
        if total == 0xFFFFFFFFFFFFFFFF:
            return None, pos
        raw = b''
        while True:
            size = struct.unpack_from('<I', data, pos)[0]
            raw, pos = raw + data[pos + 4:pos + 4 + size], pos + 4 + size
            if not size:
                return raw.decode(codec), pos
    raise ValueError('parameter type 0x%02X is not supported by the stand-in' % kind)


class Connection(socketserver.BaseRequestHandler):
    """One client connection: reads TDS messages and answers each."""

    def handle(self):
        self.db = None
        self.packet_id = 0
        while True:
            message = self.receive()
            if message is None:
                return
            kind, data = message
            if kind == 0x06:  # attention: the client gave up on a request
                self.send(done(DONE, DONE_ATTN))
                continue
            try:
                answer = {0x12: self.prelogin, 0x10: self.login, 0x01: self.batch, 0x03: self.rpc}[kind](data)
            except Exception as e:
                answer = error('%s: %s' % (type(e).__name__, e)) + done(DONE, DONE_ERROR)
            self.send(answer)

    def receive(self):
        data = b''
        while True:
            header = self.exactly(8)
            if header is None:
                return None
            kind, status, length = struct.unpack('>BBH', header[:4])
            body = self.exactly(length - 8)
            if body is None:
                return None
            data += body
            if status & 0x01:  # end of message
                return kind, data

    def exactly(self, count):
        data = b''
        while len(data) < count:
            try:
                chunk = self.request.recv(count - len(data))
            except OSError:
                return None
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, data, size=4096):
        for start in range(0, len(data), size - 8):
            chunk = data[start:start + size - 8]
            last = start + size - 8 >= len(data)
            self.packet_id = (self.packet_id + 1) % 256
            self.request.sendall(struct.pack('>BBHHBB', 0x04, 1 if last else 0, len(chunk) + 8, 52, self.packet_id, 0) + chunk)

    def prelogin(self, data):
        # VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT ok, MARS off
        options = [(0, bytes([15, 0, 0x07, 0xD0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]
        offset, head, body = 5 * len(options) + 1, b'', b''
        for option, value in options:
            head += struct.pack('>BHH', option, offset + len(body), len(value))
            body += value
        return head + b'\xff' + body

    def login(self, data):
        def field(offset, decode=lambda raw: raw):
            start, chars = struct.unpack_from('<HH', data, offset)
            return decode(data[start:start + 2 * chars]).decode('utf-16-le')
        user, name = field(40), field(68) or 'master'
        password = field(44, lambda raw: bytes(((b ^ 0xA5) << 4 & 0xF0) | (b ^ 0xA5) >> 4 for b in raw))
        if LOGINS and LOGINS.get(user) != password:
            return error("Login failed for user '%s'." % user, 18456, 14) + done(DONE, DONE_ERROR)
        packet_size = struct.unpack_from('<I', data, 8)[0]
        self.db = database(name)
        ack = b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('Microsoft SQL Server') + bytes([15, 0, 0x07, 0xD0])
        return (token(0xE3, b'\x01' + b_varchar(name) + b_varchar('master'))
                + token(0xE3, b'\x07\x05' + COLLATION + b'\x00')
                + token(0xAD, ack)
                + token(0xE3, b'\x04' + b_varchar(str(packet_size)) + b_varchar('4096'))
                + done(DONE, 0))

    def batch(self, data):
        headers = struct.unpack_from('<I', data)[0]  # ALL_HEADERS, skipped
        return self.execute(data[headers:].decode('utf-16-le'), {}) + done(DONE, DONE_COUNT, self.count)

    def rpc(self, data):
        pos = struct.unpack_from('<I', data)[0]
        length = struct.unpack_from('<H', data, pos)[0]
        if length != 0xFFFF or struct.unpack_from('<H', data, pos + 2)[0] != 10:
            raise ValueError('the stand-in runs only sp_executesql')
        pos += 6  # procedure id 10 (sp_executesql), option flags
        params = []
        while pos < len(data):
            size = data[pos]
            name = data[pos + 1:pos + 1 + 2 * size].decode('utf-16-le')
            value, pos = read_value(data, pos + 2 + 2 * size)  # after the name and the status flags
            params.append((name, value))
        rows = self.execute(params[0][1], dict(params[2:]))  # @stmt, @params (declarations), then the values
        return rows + done(DONEINPROC, DONE_COUNT, self.count) + struct.pack('<Bi', 0x79, 0) + done(DONEPROC, 0)

    def execute(self, text, params):
        """Runs the statement; returns its result set's tokens and keeps its row count."""
        with self.db.lock:
            cursor = self.db.run(text, params)
            if cursor is None or not cursor.description:
                self.count = max(cursor.rowcount, 0) if cursor is not None else 0
                return b''
            rows = cursor.fetchall()
        self.count = len(rows)
        names = [d[0] for d in cursor.description]
        columns = [self.db.column(name, [row[i] for row in rows]) for i, name in enumerate(names)]
        out = struct.pack('<BH', 0x81, len(names))
        for name, (kind, scale) in zip(names, columns):
            info = bytes([0x6A, 17, 38, scale]) if kind == 'decimal' else TYPE_INFO[kind]
            out += struct.pack('<IH', 0, 0x0001) + info + b_varchar(name)
        for row in rows:
            out += b'\xd1' + b''.join(encode(kind, scale, value) for (kind, scale), value in zip(columns, row))
        return out


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == '__main__':
    port = int(sys.argv[1])
    LOGINS.update(arg.split(':', 1) for arg in sys.argv[2:] if not arg.endswith('.sql'))
    SEEDS.extend(open(arg, encoding='utf-8').read() for arg in sys.argv[2:] if arg.endswith('.sql'))
    with Server(('127.0.0.1', port), Connection) as server:
        print('sqlserver_stub listening on 127.0.0.1:%d' % port, flush=True)
        server.serve_forever()
