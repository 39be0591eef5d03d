#!/usr/bin/env bash
# bind9 on 127.0.0.1:53 for the DNS tests: one TSIG key for RFC 2136 updates, AXFR and rndc
# (127.0.0.1:953), allow-new-zones, a pre-made record zone, and a DNSSEC-signed zone with its
# parent holding the DS. Source it to get the settings exported; running it again restarts named
# with fresh zones. Config templates: .ci/bind9/.
set -euo pipefail

export BIND9_SERVER="${BIND9_SERVER:-127.0.0.1}"
export BIND9_RNDC_PORT="${BIND9_RNDC_PORT:-953}"
export BIND9_DIR="${BIND9_DIR:-/var/lib/alrelio-bind9}"
export BIND9_TSIG_KEY_NAME="${BIND9_TSIG_KEY_NAME:-alrelio-test-key}"
export BIND9_TSIG_ALGORITHM="${BIND9_TSIG_ALGORITHM:-hmac-sha256}"
export BIND9_TSIG_SECRET="${BIND9_TSIG_SECRET:-YWxyZWxpby10ZXN0LXRzaWcta2V5LTAxMjM0NTY3ODk=}"
export BIND9_RECORD_ZONE="${BIND9_RECORD_ZONE:-records.alrelio.test}"
export BIND9_DNSSEC_PARENT_ZONE="${BIND9_DNSSEC_PARENT_ZONE:-alrelio.test}"
export BIND9_DNSSEC_SIGNED_ZONE="${BIND9_DNSSEC_SIGNED_ZONE:-signed.alrelio.test}"
export BIND9_DNSSEC_UNSIGNED_ZONE="${BIND9_DNSSEC_UNSIGNED_ZONE:-plain.alrelio.test}"
export DOMAIN_DNSSEC_RESOLVER="${DOMAIN_DNSSEC_RESOLVER:-127.0.0.1}"

bind9_setup() {
    local src dir
    src="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/bind9"
    dir="$BIND9_DIR"

    if ! command -v named >/dev/null 2>&1 || ! command -v nsupdate >/dev/null 2>&1 \
        || ! command -v rndc >/dev/null 2>&1 || ! command -v dnssec-signzone >/dev/null 2>&1; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq bind9 bind9-dnsutils bind9-utils >/dev/null
    fi

    # The distribution's own named would hold port 53.
    if command -v systemctl >/dev/null 2>&1 && systemctl is-active --quiet named 2>/dev/null; then
        systemctl stop named
    elif [ -f /run/named/named.pid ] && kill -0 "$(cat /run/named/named.pid)" 2>/dev/null; then
        kill "$(cat /run/named/named.pid)"
        sleep 1
    fi
    if [ -f "$dir/named.pid" ] && kill -0 "$(cat "$dir/named.pid")" 2>/dev/null; then
        local pid
        pid="$(cat "$dir/named.pid")"
        kill "$pid"
        for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    fi

    rm -rf "$dir"
    mkdir -p "$dir/keys"
    local subst=(
        -e "s|@DIR@|$dir|g"
        -e "s|@KEY_NAME@|$BIND9_TSIG_KEY_NAME|g"
        -e "s|@RNDC_PORT@|$BIND9_RNDC_PORT|g"
        -e "s|@RECORD_ZONE@|$BIND9_RECORD_ZONE|g"
        -e "s|@DNSSEC_PARENT@|$BIND9_DNSSEC_PARENT_ZONE|g"
        -e "s|@DNSSEC_SIGNED@|$BIND9_DNSSEC_SIGNED_ZONE|g"
        -e "s|@DNSSEC_UNSIGNED@|$BIND9_DNSSEC_UNSIGNED_ZONE|g"
        -e "s|@SIGNED@|$BIND9_DNSSEC_SIGNED_ZONE|g"
        -e "s|@UNSIGNED@|$BIND9_DNSSEC_UNSIGNED_ZONE|g"
    )
    sed "${subst[@]}" "$src/named.conf.in" >"$dir/named.conf"
    printf 'key "%s" {\n    algorithm %s;\n    secret "%s";\n};\n' \
        "$BIND9_TSIG_KEY_NAME" "$BIND9_TSIG_ALGORITHM" "$BIND9_TSIG_SECRET" >"$dir/tsig.key"
    sed "${subst[@]}" -e "s|@ZONE@|$BIND9_RECORD_ZONE|g" "$src/records.zone.in" >"$dir/$BIND9_RECORD_ZONE.db"
    sed "${subst[@]}" -e "s|@ZONE@|$BIND9_DNSSEC_UNSIGNED_ZONE|g" "$src/plain.zone.in" >"$dir/$BIND9_DNSSEC_UNSIGNED_ZONE.db"
    sed "${subst[@]}" -e "s|@ZONE@|$BIND9_DNSSEC_SIGNED_ZONE|g" "$src/signed.zone.in" >"$dir/$BIND9_DNSSEC_SIGNED_ZONE.db"

    # Signed child: a KSK and a ZSK made on each run; the parent gets the child's DS set.
    dnssec-keygen -q -K "$dir/keys" -a ECDSAP256SHA256 -f KSK -n ZONE "$BIND9_DNSSEC_SIGNED_ZONE" >/dev/null
    dnssec-keygen -q -K "$dir/keys" -a ECDSAP256SHA256 -n ZONE "$BIND9_DNSSEC_SIGNED_ZONE" >/dev/null
    dnssec-signzone -q -S -K "$dir/keys" -d "$dir" -o "$BIND9_DNSSEC_SIGNED_ZONE" \
        -f "$dir/$BIND9_DNSSEC_SIGNED_ZONE.db.signed" "$dir/$BIND9_DNSSEC_SIGNED_ZONE.db" >/dev/null
    { sed "${subst[@]}" -e "s|@ZONE@|$BIND9_DNSSEC_PARENT_ZONE|g" "$src/parent.zone.in"
      cat "$dir/dsset-$BIND9_DNSSEC_SIGNED_ZONE."; } >"$dir/$BIND9_DNSSEC_PARENT_ZONE.db"

    named-checkconf "$dir/named.conf"
    # Tests write zone files here before rndc addzone; named (user bind) writes journals here.
    chown -R bind:bind "$dir"
    chmod 0777 "$dir"
    named -c "$dir/named.conf" -u bind

    for _ in $(seq 1 50); do
        if dig +short +time=1 +tries=1 @"$BIND9_SERVER" SOA "$BIND9_RECORD_ZONE" | grep -q . \
            && rndc -s "$BIND9_SERVER" -p "$BIND9_RNDC_PORT" -y "$BIND9_TSIG_KEY_NAME" -k "$dir/tsig.key" status >/dev/null 2>&1; then
            return 0
        fi
        sleep 0.2
    done
    echo "bind9 did not come up; see $dir/named.log" >&2
    return 1
}

bind9_setup
