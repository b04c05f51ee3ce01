#!/usr/bin/env python3
"""Stand-in for the browser extension: starts the agent as a browser's native messaging does (in the agent's
own folder, messages framed by a 4-byte little-endian length) and sends each line typed on its input as one
message, printing each reply. Usage: browser.py [path of IFSAurenaAgent.exe]"""
import os, struct, subprocess, sys

exe = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else
                      os.path.join(os.path.dirname(__file__), "..", "src", "bin", "Debug", "net48", "IFSAurenaAgent.exe"))
agent = subprocess.Popen(["mono", exe], cwd=os.path.dirname(exe), stdin=subprocess.PIPE, stdout=subprocess.PIPE,
                         env=dict(os.environ, MONO_IOMAP="all"))
for line in sys.stdin:
    if not line.strip():
        continue
    message = line.strip().encode("utf-8")
    agent.stdin.write(struct.pack("<I", len(message)) + message)
    agent.stdin.flush()
    header = agent.stdout.read(4)
    if len(header) < 4:
        break
    print(agent.stdout.read(struct.unpack("<I", header)[0]).decode("utf-8"), flush=True)
agent.stdin.close()
sys.exit(agent.wait())
