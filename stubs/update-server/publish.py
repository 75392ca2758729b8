#!/usr/bin/env python3
"""Stand-in for the update server: publishes a folder as a module's package.

Usage: publish.py <served folder> <module> <version> <package folder>

Writes <module>-<version>.zip and manifest.json ({"version", "package", "sha256"}) into
<served folder>/<module>/, the folder that `python3 -m http.server --bind 127.0.0.1 <port>`
serves at ObnoRen's UpdateUrl.
"""
import hashlib
import json
import os
import sys
import zipfile

root, module, version, source = sys.argv[1:5]
target = os.path.join(root, module)
os.makedirs(target, exist_ok=True)
package = "%s-%s.zip" % (module, version)
with zipfile.ZipFile(os.path.join(target, package), "w", zipfile.ZIP_DEFLATED) as z:
    for folder, _, names in os.walk(source):
        for name in names:
            path = os.path.join(folder, name)
            z.write(path, os.path.relpath(path, source))
with open(os.path.join(target, package), "rb") as f:
    sha256 = hashlib.sha256(f.read()).hexdigest()
with open(os.path.join(target, "manifest.json"), "w") as f:
    json.dump({"version": version, "package": package, "sha256": sha256}, f)
