#!/bin/sh
# Writes OUT, a setup exe to try the installer with: SetupWrapper.exe, then its payload of stand-ins
# (7z.exe, 7z.dll, app-64.7z, uninstall.exe, brand.ico), the JSON manifest of their sizes, the magic
# AISetupWrp3 and the manifest's length in 8 bytes, little-endian. Run it after dotnet build.
set -e
out=$1
stubs=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/app/resources/rcedit"
cp "$stubs/client.sh" "$work/app/AI获客助手.exe"
cp "$stubs/client.sh" "$work/app/resources/rcedit/rcedit.exe"
echo 'fetch(`${base}/public/configs`)' > "$work/app/resources/app.asar"
(cd "$work/app" && 7z a -bso0 -bsp0 ../app-64.7z .)
cp "$stubs/7z/bin/Debug/net48/7z.exe" "$work/7z.exe"
echo placeholder > "$work/7z.dll"
cp "$stubs/client.sh" "$work/uninstall.exe"
cp "$stubs/brand.ico" "$work/brand.ico"
files="7z.exe 7z.dll app-64.7z uninstall.exe brand.ico"
json=
for f in $files; do json="$json,\"$f\":$(wc -c < "$work/$f")"; done
json="{${json#,}}"
mkdir -p "$(dirname "$out")"
{
  cat "$stubs/../AiSetupWrapper/bin/Debug/net48/SetupWrapper.exe"
  for f in $files; do cat "$work/$f"; done
  printf '%s%s' "$json" AISetupWrp3
  perl -e 'print pack("Q<", $ARGV[0])' "${#json}"
} > "$out"
