#!/usr/bin/env bash
# Builds and starts the program on the stand-ins: stubs/timecard_service.py on 127.0.0.1 with
# the account group1 / admin1 / secret1, stubs/winscard with the reader folder run/reader (one PaSoRi
# reader listed), and ALSA's null device; under Xvfb where there is no display.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -Wall -O2 -o stubs/winscard/libwinscard.so stubs/winscard/winscard.c
dotnet build src/TimeRecoderClient
port="${SERVICE_PORT:-8765}"
python3 stubs/timecard_service.py "$port" group1:admin1:secret1 &
service=$!
trap 'kill $service' EXIT

config=src/TimeRecoderClient/bin/Debug/net48/TimeRecoderClient.exe.config
sed -i "s|<value>http[^<]*</value>|<value>http://127.0.0.1:$port/</value>|" "$config"

mkdir -p run/reader
echo "Sony FeliCa Port/PaSoRi 3.0 0" > run/reader/readers
rm -f run/reader/card
export WINSCARD_STUB_DIR="$PWD/run/reader"
export LD_LIBRARY_PATH="$PWD/stubs/winscard"
export ALSA_CONFIG_PATH="/usr/share/alsa/alsa.conf:$PWD/stubs/asound.conf"
program=(mono src/TimeRecoderClient/bin/Debug/net48/TimeRecoderClient.exe)
[ -n "${DISPLAY:-}" ] || program=(xvfb-run -a "${program[@]}")
"${program[@]}"
