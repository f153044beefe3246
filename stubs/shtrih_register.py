#!/usr/bin/env python3
"""Stand-in for a Shtrih-M fiscal register (a device) on a serial line, for loading its tables.

Opens a pseudo-terminal (raw), prints the path of its other end ("PORT <path>") and speaks the
Shtrih-M link protocol there: ENQ -> NAK when idle (ACK and the unacknowledged answer again
otherwise), STX frame -> ACK then the answer frame, ACK -> idle. It answers 2EH (field schema) and
1FH (a field's value) for tables 1-9 from the tables it holds, printing each answer
("FIELD <table> <field> <name>", "VALUE <table> <row> <field> <value as JSON>"); other commands get
error 37H (command not supported). It sends at the pace of a serial line, byte by byte.

Usage: python3 shtrih_register.py [FIELDS]   (FIELDS: the fields its table 1 holds, default 44 as
the bridge declares them; a model with fewer answers 33H for the rest)
"""
import json
import os
import struct
import sys
import time
import tty

STX, ENQ, ACK, NAK = 0x02, 0x05, 0x06, 0x15
INT, STR = 0, 1


def fields(names, kind, length, low=0, high=255):
    return [(name, kind, length, low, high) for name in names]


# table: (name, rows, [(field name, type, length, minimum, maximum)]); counts as the bridge declares them
TABLES = {
    1: ("Тип и режим кассы", 1, fields(["Параметр %d" % n for n in range(1, int((sys.argv + ["44"])[1]) + 1)], INT, 1)),
    2: ("Пароли кассиров и администраторов", 30, [("Пароль", INT, 4, 0, 99999999), ("Имя", STR, 21, 0, 0)]),
    3: ("Таблица перевода времени", 20, fields(["День", "Месяц", "Год", "Переход"], INT, 1, 0, 99)),
    4: ("Текст в чеке", 16, [("Строка", STR, 40, 0, 0)]),
    5: ("Наименования типов оплаты", 4, [("Наименование", STR, 24, 0, 0)]),
    6: ("Налоговые ставки", 4, [("Ставка", INT, 2, 0, 9999), ("Наименование", STR, 16, 0, 0)]),
    7: ("Наименование отделов", 16, [("Наименование", STR, 24, 0, 0)]),
    8: ("Настройка шрифтов", 1, fields(["Шрифт %d" % n for n in range(1, 32)], INT, 1, 1, 7)),
    9: ("Таблица формата чека", 17, fields(["Строка", "Смещение", "Ширина", "Выравнивание", "Шрифт"], INT, 1)),
}

# The values it holds: numbers inside each field's range, texts named after the field and row
VALUES = {}
for table, (_, rows, schema) in TABLES.items():
    for row in range(1, rows + 1):
        for number, (name, kind, length, low, high) in enumerate(schema, 1):
            VALUES[table, row, number] = ("%s %d" % (name, row))[:length] if kind == STR \
                else low + (table * 31 + row * 7 + number) % (high - low + 1)


def frame(data):
    lrc = len(data)
    for byte in data:
        lrc ^= byte
    return bytes([STX, len(data)]) + data + bytes([lrc])


def integer(value, length):
    return struct.pack("<" + {1: "B", 2: "h", 4: "i"}[length], value)


def answer(data):
    command = data[0]
    try:
        if command == 0x2E:
            table, number = data[5], data[6]
            name, kind, length, low, high = TABLES[table][2][number - 1]
            print("FIELD %d %d %s" % (table, number, name), flush=True)
            size = 1 if length == 1 else length if kind == INT else 2
            return bytes([command, 0]) + name.encode("cp1251").ljust(40, b"\0") + bytes([kind, length]) \
                + integer(low, size) + integer(high, size)
        if command == 0x1F:
            table, row, number = data[5], struct.unpack("<H", data[6:8])[0], data[8]
            value = VALUES[table, row, number]
            print("VALUE %d %d %d %s" % (table, row, number, json.dumps(value)), flush=True)
            length = TABLES[table][2][number - 1][2]
            return bytes([command, 0]) + (value.encode("cp1251") if isinstance(value, str) else integer(value, length))
    except (KeyError, IndexError):
        return bytes([command, 0x33])       # incorrect parameter
    return bytes([command, 0x37])           # command not supported


def send(line, data):
    for byte in data:                     # about 0.1 ms a byte, as at 115200 baud
        os.write(line, bytes([byte]))
        time.sleep(0.0001)


def serve(line):
    unacknowledged = None
    while True:
        byte = os.read(line, 1)[0]
        if byte == ENQ:
            send(line, bytes([NAK]) if unacknowledged is None else bytes([ACK]) + unacknowledged)
        elif byte == ACK:
            unacknowledged = None
        elif byte == STX:
            data = read(line, os.read(line, 1)[0])
            read(line, 1)                  # LRC
            unacknowledged = frame(answer(data))
            send(line, bytes([ACK]) + unacknowledged)


def read(line, count):
    data = b""
    while len(data) < count:
        data += os.read(line, count - len(data))
    return data


if __name__ == "__main__":
    master, slave = os.openpty()
    tty.setraw(slave)
    print("PORT " + os.ttyname(slave), flush=True)
    serve(master)
