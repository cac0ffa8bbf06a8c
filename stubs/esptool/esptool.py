#!/usr/bin/env python3
"""Stand-in for esptool.py and the ESP32 boards on the COM ports, for machines without them.

A board is connected when its port, as "(COMn)", is in a Name in devices.txt in the program's
folder, the same list that the WMI stand-in answers from. Its flash is boards/COMn.bin there:
erase_flash fills it with 0xFF, write_flash writes each file at its address in a flash of
--flash_size bytes. Writing takes about as long as the bytes would take at the baud rate.
"""
import argparse
import os
import re
import sys
import time

PROGRAM_FOLDER = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
SIZE_UNITS = {"KB": 1024, "MB": 1024 * 1024}


def fatal(message):
    print(f"A fatal error occurred: {message}", flush=True)
    sys.exit(2)


def connect(port):
    with open(os.path.join(PROGRAM_FOLDER, "devices.txt"), encoding="utf-8") as devices:
        if not any(f"({port})" in line for line in devices):
            fatal(f"Could not open {port}, the port doesn't exist")
    print(f"Serial port {port}\nConnecting....\nChip is ESP32", flush=True)
    return os.path.join(PROGRAM_FOLDER, "boards", f"{port}.bin")


def read_flash(image, size):
    flash = bytearray(b"\xff" * size)
    if os.path.exists(image):
        with open(image, "rb") as f:
            kept = f.read(size)
        flash[:len(kept)] = kept
    return flash


def save_flash(image, flash):
    os.makedirs(os.path.dirname(image), exist_ok=True)
    with open(image, "wb") as f:
        f.write(flash)


def erase_flash(args):
    image = connect(args.port)
    print("Erasing flash (this may take a while)...", flush=True)
    size = os.path.getsize(image) if os.path.exists(image) else 4 * SIZE_UNITS["MB"]
    save_flash(image, b"\xff" * size)
    print("Chip erase completed successfully")


def write_flash(args):
    match = re.fullmatch(r"(\d+)(KB|MB)", args.flash_size, re.IGNORECASE)
    size = int(match.group(1)) * SIZE_UNITS[match.group(2).upper()]
    pairs = args.addr_filename
    files = [(int(pairs[i], 0), pairs[i + 1]) for i in range(0, len(pairs), 2)]
    image = connect(args.port)
    flash = read_flash(image, size)
    for address, filename in files:
        with open(filename, "rb") as f:
            data = f.read()
        if address + len(data) > size:
            fatal(f"File {filename} (length {len(data)}) at offset {address} will not fit in {size} bytes of flash")
        started = time.time()
        for offset in range(0, len(data), 1024):
            time.sleep(min(1024, len(data) - offset) * 10 / args.baud)
            print(f"Writing at 0x{address + offset:08x}... ({100 * offset // len(data)} %)", flush=True)
            flash[address + offset:address + min(offset + 1024, len(data))] = data[offset:offset + 1024]
        save_flash(image, flash)
        print(f"Wrote {len(data)} bytes at 0x{address:08x} in {time.time() - started:.1f} seconds", flush=True)


def main():
    parser = argparse.ArgumentParser(prog="esptool.py")
    parser.add_argument("--chip", default="esp32")
    parser.add_argument("--port", "-p", required=True)
    parser.add_argument("--baud", "-b", type=int, default=115200)
    parser.add_argument("--before", default="default_reset")
    parser.add_argument("--after", default="hard_reset")
    commands = parser.add_subparsers(dest="command", required=True)
    commands.add_parser("erase_flash").set_defaults(run=erase_flash)
    write = commands.add_parser("write_flash")
    write.add_argument("--flash_mode", default="dio")
    write.add_argument("--flash_freq", default="40m")
    write.add_argument("--flash_size", default="4MB")
    write.add_argument("addr_filename", nargs="*")
    write.set_defaults(run=write_flash)
    args = parser.parse_args()
    args.run(args)
    if args.after == "hard_reset":
        print("Hard resetting via RTS pin...", flush=True)


if __name__ == "__main__":
    main()
