#!/usr/bin/python3
"""Stands in for a Modbus device: the pymodbus server from Debian's python3-pymodbus.

Coils, discrete inputs, holding registers and input registers, 100 of each, at zero-based
addresses, each with its own starting values.

    /usr/bin/python3 stubs/device.py tcp PORT           serves Modbus TCP on 127.0.0.1:PORT
    /usr/bin/python3 stubs/device.py rtu|ascii PATH     serves a serial port with that framer
"""
import sys

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartSerialServer, StartTcpServer
from pymodbus.transaction import ModbusAsciiFramer, ModbusRtuFramer


def main(kind, where):
    device = ModbusSlaveContext(
        co=ModbusSequentialDataBlock(0, [i % 3 == 0 for i in range(100)]),
        di=ModbusSequentialDataBlock(0, [i % 2 == 1 for i in range(100)]),
        hr=ModbusSequentialDataBlock(0, [1000 + i for i in range(100)]),
        ir=ModbusSequentialDataBlock(0, [2000 + i for i in range(100)]),
        zero_mode=True)
    context = ModbusServerContext(slaves=device, single=True)
    if kind == "tcp":
        StartTcpServer(context=context, address=("127.0.0.1", int(where)))
    else:
        framer = ModbusRtuFramer if kind == "rtu" else ModbusAsciiFramer
        StartSerialServer(context=context, framer=framer, port=where, baudrate=9600)


if __name__ == "__main__":
    if len(sys.argv) != 3 or sys.argv[1] not in ("tcp", "rtu", "ascii"):
        sys.exit(__doc__)
    main(sys.argv[1], sys.argv[2])
