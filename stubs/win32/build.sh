#!/bin/sh
# Builds every Windows stand-in in this folder: NAME.c becomes libNAME.so, the file Mono looks for
# when code imports NAME.dll (found through LD_LIBRARY_PATH; libkernel32.so is given in LD_PRELOAD,
# because Mono maps kernel32.dll to its own process). A library newer than its source is kept, so
# running it again does nothing.
set -e
cd "$(dirname "$0")"
for source in *.c; do
    [ -e "$source" ] || continue
    library="lib${source%.c}.so"
    libraries=
    # user32's foreground window and clipboard notices come from the X server.
    [ "$source" = user32.c ] && libraries="-lX11 -lXfixes -lpthread"
    if [ ! -e "$library" ] || [ "$source" -nt "$library" ]; then
        gcc -shared -fPIC -O2 -Wall -o "$library" "$source" $libraries
    fi
done
