#!/usr/bin/env bash
# The SSH target of agent remote install: Debian's sshd on 127.0.0.1 with a throwaway user allowed
# passwordless sudo, and the stand-in agent APT repository (stubs/AgentAptRepository) over http.
# Where the machine allows a mount namespace, sshd runs in a chroot over a copy-on-write view of /
# held in memory, so what the install playbook changes never reaches this machine.
set -euo pipefail
cd "$(dirname "$0")/.."

SSH_PORT=${ALRELIO_TEST_SSH_PORT:-2222}
SSH_USER=${ALRELIO_TEST_SSH_USER:-alrelio-install}
SSH_PASSWORD=${ALRELIO_TEST_SSH_PASSWORD:-alrelio-install}
APT_PORT=${ALRELIO_TEST_APT_PORT:-8471}
STATE=/var/tmp/alrelio-sshd

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if ! [ -x /usr/sbin/sshd ] || ! command -v sudo >/dev/null || ! command -v gpg >/dev/null \
    || ! command -v curl >/dev/null || ! command -v python3 >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server sudo gnupg curl ca-certificates python3 >/dev/null
fi
ssh-keygen -A >/dev/null

id -u "$SSH_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$SSH_USER"
echo "$SSH_USER:$SSH_PASSWORD" | chpasswd
echo "$SSH_USER ALL=(ALL) NOPASSWD:ALL" > "/etc/sudoers.d/$SSH_USER"
chmod 0440 "/etc/sudoers.d/$SSH_USER"

mkdir -p "$STATE/rw" "$STATE/root"
if ! listening "$APT_PORT"; then
    stubs/AgentAptRepository/build.sh "$STATE/apt"
    setsid nohup python3 -m http.server "$APT_PORT" --bind 127.0.0.1 --directory "$STATE/apt" \
        >"$STATE/http.log" 2>&1 < /dev/null &
fi

if ! listening "$SSH_PORT"; then
    sshd_args=(-p "$SSH_PORT" -o ListenAddress=127.0.0.1 -o PasswordAuthentication=yes
        -o KbdInteractiveAuthentication=no -o UsePAM=yes -o "AllowUsers=$SSH_USER"
        -o PidFile=/run/alrelio-sshd.pid)
    # The chroot sees / through an overlay whose writable layer is a tmpfs of this namespace.
    if ! unshare --mount --propagation private -- bash -euc '
        root=$1; rw=$2; shift 2
        mount -t tmpfs tmpfs "$rw" && mkdir -p "$rw/upper" "$rw/work"
        mount -t overlay overlay -o "lowerdir=/,upperdir=$rw/upper,workdir=$rw/work" "$root"
        for d in dev proc sys; do mount --rbind "/$d" "$root/$d"; done
        mount -t tmpfs tmpfs "$root/run" && mkdir -p "$root/run/sshd"
        for f in /etc/resolv.conf /etc/hosts; do [ -f "$f" ] && mount --bind "$f" "$root$f"; done
        chroot "$root" /bin/true
        exec chroot "$root" /usr/sbin/sshd "$@"' _ "$STATE/root" "$STATE/rw" "${sshd_args[@]}"; then
        echo "sshd.sh: no mount namespace here; sshd runs on the machine itself." >&2
        mkdir -p /run/sshd
        /usr/sbin/sshd "${sshd_args[@]}"
    fi
fi

for _ in $(seq 1 30); do
    listening "$SSH_PORT" && listening "$APT_PORT" && exit 0
    sleep 1
done
echo "sshd.sh: sshd or the APT repository did not come up." >&2
exit 1
