#!/bin/sh
# Stand-in for the Bluetooth reader on a serial port; not the device. Makes a pseudo-terminal
# pair with socat, links its near end at $1 (say /dev/ttyUSB90) for the reader control to open,
# and has its far end send the text $2 a second later, as the reader does after a swipe.
# Without $2 it sends nothing. It runs until it is stopped.
BT90_TEXT="$2" exec socat pty,raw,echo=0,link="$1" SYSTEM:'sleep 1; printf %s "$BT90_TEXT"; sleep 3600'
