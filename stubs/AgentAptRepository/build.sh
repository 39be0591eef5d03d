#!/usr/bin/env bash
# Stands in for the agent program's APT repository: builds a signed repository holding the
# placeholder alrelio-agent package into OUTDIR (served by .ci/sshd.sh).
set -euo pipefail
out=${1:?usage: build.sh OUTDIR}
here=$(cd "$(dirname "$0")" && pwd)
rm -rf "$out" && mkdir -p "$out/pool/main"
work=$(mktemp -d) && trap 'rm -rf "$work"' EXIT

cp -a "$here/alrelio-agent" "$work/pkg"
chmod -R u=rwX,go=rX "$work/pkg" && chmod 0755 "$work/pkg/usr/local/alrelio/bin/alrelio-agent"
deb=pool/main/alrelio-agent_0.0.0-standin_amd64.deb
dpkg-deb --root-owner-group --build "$work/pkg" "$out/$deb" >/dev/null

export GNUPGHOME="$work/gnupg" && mkdir -m 700 "$GNUPGHOME"
gpg --batch --quiet --passphrase '' --quick-gen-key 'AlreLio stand-in repository' rsa2048 sign never
gpg --batch --armor --export > "$out/nimbus.asc"

for suite in bookworm bookworm-testing trixie trixie-testing; do
    dir="$out/dists/$suite/main/binary-amd64" && mkdir -p "$dir"
    { dpkg-deb -f "$out/$deb"
      echo "Filename: $deb"
      echo "Size: $(stat -c %s "$out/$deb")"
      echo "SHA256: $(sha256sum "$out/$deb" | cut -d' ' -f1)"
      echo; } > "$dir/Packages"
    { echo "Suite: $suite"; echo "Codename: $suite"; echo "Architectures: amd64"; echo "Components: main"
      echo "Date: $(date -Ru)"; echo "SHA256:"
      echo " $(sha256sum "$dir/Packages" | cut -d' ' -f1) $(stat -c %s "$dir/Packages") main/binary-amd64/Packages"
    } > "$out/dists/$suite/Release"
    gpg --batch --yes --clearsign -o "$out/dists/$suite/InRelease" "$out/dists/$suite/Release"
done
