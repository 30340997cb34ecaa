#!/usr/bin/env python3
"""Makes the setup of src/Program.cs: pack-setup.py <built Setup.exe> <dir> <out.exe>.
out.exe = the built exe, a zip of <dir>, the zip's length (8 bytes, little-endian), "DCSETUP1"."""
import io, os, struct, sys, zipfile

exe, src, out = sys.argv[1:4]
buf = io.BytesIO()
with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:  # non-ASCII names are stored as UTF-8
    for root, _, files in os.walk(src):
        for f in files:
            z.write(os.path.join(root, f), os.path.relpath(os.path.join(root, f), src))
data = buf.getvalue()
with open(exe, "rb") as i, open(out, "wb") as o:
    o.write(i.read() + data + struct.pack("<q", len(data)) + b"DCSETUP1")
