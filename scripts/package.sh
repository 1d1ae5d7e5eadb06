#!/usr/bin/env bash
# Packages the setup for Windows x64 into out/:
#   out/AgentPayload.zip    the self-contained agent, embedded in the setup program
#   out/desktop/            the setup program DaldeNia-Client-Setup-x64.exe with client-setup.json
#   out/DesktopPayload.zip  that folder, embedded in the launcher
#   out/launcher/           the launcher DaldeNia-Setup.exe
# Usage: scripts/package.sh SERVER_URL [--rustdesk]
set -euo pipefail
[ $# -ge 1 ] || { echo "usage: $0 SERVER_URL [--rustdesk]" >&2; exit 2; }
server="$1"
rustdesk=false
[ "${2:-}" = "--rustdesk" ] && rustdesk=true
cd "$(dirname "$0")/.."
out="$PWD/out"
rm -rf "$out" && mkdir -p "$out"

zipdir() { python3 - "$1" "$2" <<'PY'
import os, sys, zipfile
source, target = sys.argv[1], sys.argv[2]
with zipfile.ZipFile(target, "w", zipfile.ZIP_DEFLATED) as archive:
    for root, _, files in os.walk(source):
        for name in sorted(files):
            path = os.path.join(root, name)
            archive.write(path, os.path.relpath(path, source).replace(os.sep, "/"))
PY
}

dotnet publish src/QuadeNor.Rmm.Agent/QuadeNor.Rmm.Agent.csproj -c Release -r win-x64 --self-contained -p:DebugType=none -o "$out/agent"
zipdir "$out/agent" "$out/AgentPayload.zip"

dotnet publish src/QuadeNor.Rmm.Desktop/QuadeNor.Rmm.Desktop.csproj -c Release -r win-x64 --self-contained -p:DebugType=none \
  -p:AgentPayload="$out/AgentPayload.zip" -o "$out/desktop"
python3 -c 'import json, sys; json.dump({"ServerUrl": sys.argv[1], "EnableRustDesk": sys.argv[2] == "true"}, open(sys.argv[3], "w"), indent=2)' \
  "$server" "$rustdesk" "$out/desktop/client-setup.json"
zipdir "$out/desktop" "$out/DesktopPayload.zip"

dotnet build src/ClientDeployment/ClientDeployment.csproj -c Release -p:DesktopPayload="$out/DesktopPayload.zip" -o "$out/launcher"

# Each zip holds what its reader requires, and each program carries its zip.
python3 - "$out" <<'PY'
import sys, zipfile
out = sys.argv[1]
def require(archive, names):
    with zipfile.ZipFile(f"{out}/{archive}") as z:
        sizes = {i.filename: i.file_size for i in z.infolist()}
    missing = [n for n in names if sizes.get(n, 0) <= 0]
    if missing: sys.exit(f"{archive} lacks {missing}")
require("AgentPayload.zip", ["QuadeNor.Rmm.Agent.exe", "QuadeNor.Rmm.Agent.dll", "QuadeNor.Rmm.Contracts.dll", "hostfxr.dll", "coreclr.dll"])
require("DesktopPayload.zip", ["DaldeNia-Client-Setup-x64.exe", "DaldeNia-Client-Setup-x64.dll", "client-setup.json"])
for program, resource in [("desktop/DaldeNia-Client-Setup-x64.dll", b"AgentPayload.zip"), ("launcher/DaldeNia-Setup.exe", b"DesktopPayload.zip")]:
    if resource not in open(f"{out}/{program}", "rb").read(): sys.exit(f"{program} does not embed {resource.decode()}")
print("packages: AgentPayload.zip, DesktopPayload.zip and out/launcher/DaldeNia-Setup.exe are complete")
PY
