#!/usr/bin/env python3
"""Stand-in for the device in bootloader mode, which can't be had here.

It opens a pseudo-terminal as the device's serial port, adds "instanceId portName" for it to the
list named by USB_DEVICES (read by the Pololu.UsbWrapper stand-in), prints the port name, then
prints what it does. It answers "fwbootload" with its echo and "s" (erase) with its erase reply.
It then takes image bytes until it holds FLASH_SIZE of them, saves them to IMAGE_FILE and answers
"|". "*" resets it. The dialog's process needs ptyioctl.so preloaded to open the port.
"""
import argparse
import os
import tty

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument("flash_size", type=int)
parser.add_argument("image_file")
parser.add_argument("--echo", default="FWBOOTLOAD", help="reply to fwbootload; empty for none")
parser.add_argument("--erase-reply", default="S")
args = parser.parse_args()

master, slave = os.openpty()
tty.setraw(slave)  # no echo or line editing on the port; the slave stays open so reads never fail
port = os.ttyname(slave)
if os.environ.get("USB_DEVICES"):
    with open(os.environ["USB_DEVICES"], "a") as devices:
        devices.write(f"USB\\VID_1234&PID_5678\\STANDIN {port}\n")  # the example's prefix
print(port, flush=True)

state, recent, image = "application", b"", bytearray()
while True:
    for byte in os.read(master, 4096):
        if state == "application":
            recent = (recent + bytes([byte]))[-len("fwbootload"):]
            if recent == b"fwbootload":
                os.write(master, args.echo.encode())
                print("bootloader entered", flush=True)
                state = "bootloader"
        elif state == "bootloader" and byte == ord("s"):
            os.write(master, args.erase_reply.encode())
            print("erase answered " + args.erase_reply, flush=True)
            if args.erase_reply == "S":
                state, image = "loading", bytearray()
        elif state == "loading":
            image.append(byte)
            if len(image) == args.flash_size:
                with open(args.image_file, "wb") as saved:
                    saved.write(image)
                os.write(master, b"|")
                print(f"received {len(image)} bytes", flush=True)
                state = "loaded"
        elif state == "loaded" and byte == ord("*"):
            print("reset", flush=True)
            state, recent = "application", b""
