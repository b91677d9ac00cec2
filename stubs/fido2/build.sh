#!/bin/sh
# Builds the stand-in security key (fido2_stub.c) into out/libfido2.so.1.
set -e
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -Wall -Wextra -fvisibility=hidden -Wl,-soname,libfido2.so.1 \
    -o out/libfido2.so.1 fido2_stub.c -lcrypto
