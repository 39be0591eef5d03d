#!/usr/bin/env bash
# ACME CA peer for the certificate tests: pebble (directory https://127.0.0.1:14000/dir) validating
# DNS-01 against pebble-challtestsrv (DNS on 127.0.0.1:18053, management API on 127.0.0.1:18055,
# where the tests publish TXT records). pebble's TLS certificate comes from a minica CA; the test
# process trusts it through SSL_CERT_FILE=$PEBBLE_STATE_DIR/cacert.crt. pebble rejects no good nonce
# (by default it refuses 5% at random, which now and then outlasts the client's badNonce retries).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
state="${PEBBLE_STATE_DIR:-/var/tmp/alrelio-pebble}"

if ! command -v pebble >/dev/null 2>&1 || ! command -v pebble-challtestsrv >/dev/null 2>&1 || ! command -v minica >/dev/null 2>&1; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq pebble minica >/dev/null
fi

mkdir -p "$state"
cd "$state"
if [ ! -s 127.0.0.1.crt ]; then
    minica -ca-common-name "AlreLio test ACME CA" 127.0.0.1 >/dev/null
fi
cp "$here/pebble/pebble-config.json" pebble-config.json

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if ! listening 18055; then
    setsid nohup pebble-challtestsrv -dns01 127.0.0.1:18053 -management 127.0.0.1:18055 \
        -http01 "" -https01 "" -tlsalpn01 "" -defaultIPv6 "" >challtestsrv.log 2>&1 </dev/null &
fi
if ! listening 14000; then
    PEBBLE_VA_NOSLEEP=1 PEBBLE_WFE_NONCEREJECT=0 setsid nohup pebble -config pebble-config.json -dnsserver 127.0.0.1:18053 \
        >pebble.log 2>&1 </dev/null &
fi

for _ in $(seq 1 30); do
    if listening 14000 && listening 18055; then
        echo "pebble: https://127.0.0.1:14000/dir (CA: $state/cacert.crt)"
        exit 0
    fi
    sleep 1
done
echo "pebble or pebble-challtestsrv did not start; see $state/*.log" >&2
exit 1
