#!/usr/bin/env bash
# Builds every part, the stand-ins in stubs/, and runs every test under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
out=stubs/bin
mkdir -p "$out"
for f in stubs/win32/*.c; do
    gcc -shared -fPIC -O2 -Wall -o "$out/lib$(basename "$f" .c).so" "$f" -lpthread $([ "$f" = stubs/win32/gdi32.c ] && echo -l:libgdiplus.so.0)
done
gcc -shared -fPIC -O2 -Wall -o "$out/libVSImaging.so" stubs/VSImaging/vsimaging.c -lm

dotnet build tests/EdgeLink.Tests/EdgeLink.Tests.csproj -c Release -nologo -v q
dotnet build tests/MiraTo.Tests/MiraTo.Tests.csproj -c Release -nologo -v q
dotnet build examples/HostExample/HostExample.csproj -c Release -nologo -v q

for d in src/EdgeLink/bin/Release/net48 src/MiraTo/bin/Release/net48 src/EdgeLink.Setup/bin/Release/net48 \
         examples/HostExample/bin/Release/net48 tests/EdgeLink.Tests/bin/Release/net48 tests/MiraTo.Tests/bin/Release/net48; do
    cp "$out"/*.so "$d"/
done

runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net48*' | head -1)
export MONO_IOMAP=all
export WIN32_INPUT_LOG="$root/$out/injected.log"
# The tests run in a network namespace of their own with only loopback, so the main PC's
# discovery beacon broadcasts nowhere.
status=0
# The licence-server stand-in runs there too, for the tests of what the app does with its answers.
export LICENSE_STUB_URL=http://127.0.0.1:8765
unshare -n sh -c 'ip link set lo up || exit 1
    python3 stubs/licence-server/server.py 8765 >/dev/null 2>&1 & lic=$!
    sleep 0.5
    xvfb-run -a -s "-screen 0 1920x1080x24" "$@"; rc=$?
    kill $lic; exit $rc' sh \
    mono "$runner" tests/EdgeLink.Tests/bin/Release/net48/EdgeLink.Tests.dll tests/MiraTo.Tests/bin/Release/net48/MiraTo.Tests.dll \
    -noshadow -parallel none \
    | tee stubs/bin/tests.log || status=$?
# The runner's summary as one plain line: "tests: N passed, N failed, N skipped".
awk -F'[:,] *' '/Total:/ { t += $2; e += $4; f += $6; s += $8 } END { printf "tests: %d passed, %d failed, %d skipped\n", t - e - f - s, e + f, s }' stubs/bin/tests.log
exit $status
