#!/bin/bash
# Brings up the Linux stand-in of JellyDock's Windows/Hyper-V host: a node Docker in network namespace jdnode, a registry,
# local images, the compose plugin, the update server and the Hyper-V state. Idempotent; run as root.
set -euo pipefail
trap 'echo "stubs/up.sh: failed at line $LINENO" >&2' ERR
. "$(dirname "${BASH_SOURCE[0]}")/env.sh"
HERE=$JD_STUBS
NODE=tcp://$JellyDock__GuestIp:2375
D="docker -H unix:///run/jdnode/jdnode-docker.sock"  # the node's own socket, open whether or not it is secured
UPDATE=/tmp/jellydock-update

answers() { python3 -c 'import sys, urllib.request; urllib.request.urlopen(sys.argv[1], timeout=2)' "$1" 2>/dev/null; }
wait_for() { for _ in $(seq 60); do "$@" >/dev/null 2>&1 && return; sleep 1; done; echo "stubs/up.sh: no answer from: $*" >&2; return 1; }
# Starts a daemon in the background, detached so it outlives this script, its output appended to the log $1.
daemon() { local log=$1; shift; (cd /; setsid nohup "$@" >>"$log" 2>&1 </dev/null &); }

# ---- packages ----
missing=()
for p in docker.io docker-compose docker-registry busybox-static socat iptables iproute2 python3; do
  dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq >/dev/null
  apt-get install -y -qq "${missing[@]}" >/dev/null
fi
[ -x "$HOME/.dotnet/tools/pwsh" ] || dotnet tool install -g PowerShell --version 7.6.10 >/dev/null

# ---- the node's network: namespace jdnode, veth jdnode0 (host side) <-> eth0 (node side) ----
[ -e /var/run/netns/jdnode ] || ip netns add jdnode
ip link show jdnode0 >/dev/null 2>&1 || ip link add jdnode0 type veth peer name eth0 netns jdnode
ip addr replace "$JellyDock__HostIp/24" dev jdnode0
ip link set jdnode0 up
ip -n jdnode addr replace "$JellyDock__GuestIp/24" dev eth0
ip -n jdnode link set eth0 up
ip -n jdnode link set lo up
ip -n jdnode route replace default via "$JellyDock__HostIp"

# ---- the node: stubs/node as PID 1 of its own PID and mount namespaces in jdnode: containerd, dockerd, runtime stubs/runc ----
# Its /run is /run/jdnode here, emptied when it starts. To stop it: kill -KILL $(cat /run/jdnode.pid) (unshare ignores
# TERM; its child, the node's init, then gets TERM).
state=$(ps -o stat= -p "$(cat /run/jdnode.pid 2>/dev/null)" 2>/dev/null) || state=Z
if [ "${state#Z}" != "$state" ]; then  # no node process, or only what is left of a killed one
  # the dockerd of a node that was just killed may still be shutting down, holding its data root
  wait_for sh -c '! pgrep -f -- "--data-root /var/lib/jdnode-docke[r]"'
  mkdir -p /var/lib/jdnode-docker /var/lib/jdnode-containerd
  rm -rf /run/jdnode
  mkdir /run/jdnode
  (cd /; setsid nohup nsenter --net=/var/run/netns/jdnode unshare --pid --fork --kill-child=TERM --mount --mount-proc \
    "$HERE/node" "-H $NODE --tls=false" -H unix:///run/jdnode-docker.sock --containerd /run/jdnode-containerd/containerd.sock \
    --data-root /var/lib/jdnode-docker --exec-root /run/jdnode-exec --pidfile /run/jdnode-docker.pid --bip 172.31.77.1/24 \
    --insecure-registry "$JellyDock__HostIp:5000" --add-runtime jdnode-runc="$HERE/runc" --default-runtime jdnode-runc \
    >>/var/log/jdnode-docker.log 2>&1 </dev/null & echo $! >/run/jdnode.pid)
fi
wait_for $D info

# ---- registry on the host side ----
if ! answers "http://$JellyDock__HostIp:5000/v2/"; then
  daemon /var/log/jdnode-registry.log docker-registry serve "$HERE/registry.yml"
  wait_for answers "http://$JellyDock__HostIp:5000/v2/"
fi

# ---- images: busybox (test image), alpine:3.20 (helper image name), nginx:1.27-alpine (loopback relay) ----
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
rootfs() {  # busybox and its applets, /tmp, /root, /etc/passwd and /etc/group
  mkdir -p "$1"/{bin,tmp,etc,root}
  chmod 1777 "$1/tmp"
  cp /bin/busybox "$1/bin/"
  for a in $(busybox --list-full); do
    [ -L "$1/$a" ] || [ -e "$1/$a" ] || { mkdir -p "$1/$(dirname "$a")"; ln -s /bin/busybox "$1/$a"; }
  done
  printf 'root:x:0:0:root:/root:/bin/sh\nnobody:x:65534:65534:nobody:/nonexistent:/bin/false\n' >"$1/etc/passwd"
  printf 'root:x:0:\nnogroup:x:65534:\n' >"$1/etc/group"
}
if ! $D image inspect busybox:latest >/dev/null 2>&1; then
  rootfs "$tmp/busybox"
  tar -C "$tmp/busybox" -c . | $D import -c 'CMD ["sh"]' - busybox:latest >/dev/null
fi
$D image inspect alpine:3.20 >/dev/null 2>&1 || $D tag busybox:latest alpine:3.20
if ! python3 -c 'import sys, json, urllib.request; sys.exit("latest" not in (json.load(urllib.request.urlopen(sys.argv[1], timeout=5)).get("tags") or []))' \
    "http://$JellyDock__HostIp:5000/v2/busybox/tags/list" 2>/dev/null; then
  $D tag busybox:latest "$JellyDock__HostIp:5000/busybox:latest"
  $D push "$JellyDock__HostIp:5000/busybox:latest" >/dev/null
  $D rmi "$JellyDock__HostIp:5000/busybox:latest" >/dev/null  # so pulling it is a real download
fi
if ! $D image inspect nginx:1.27-alpine >/dev/null 2>&1; then
  rootfs "$tmp/nginx"
  cp -L --parents /usr/bin/socat $(ldd /usr/bin/socat | grep -o '/[^ ]*') "$tmp/nginx/"
  install -D -m 755 "$HERE/nginx" "$tmp/nginx/usr/sbin/nginx"
  tar -C "$tmp/nginx" -c . | $D import -c 'CMD ["nginx", "-g", "daemon off;"]' - nginx:1.27-alpine >/dev/null
fi

# ---- "docker compose": the plugin shim over Debian's docker-compose ----
cmp -s "$HERE/docker-compose" /usr/libexec/docker/cli-plugins/docker-compose ||
  install -D -m 755 "$HERE/docker-compose" /usr/libexec/docker/cli-plugins/docker-compose

# ---- update server: a manifest (UpdateManifest) and the file it names ----
if [ ! -f "$UPDATE/manifest.json" ]; then
  mkdir -p "$UPDATE"
  printf 'JellyDock 99.0.0 setup (update server stand-in)\n' >"$UPDATE/JellyDockSetup-99.0.0.exe"
  printf '{"Version":"99.0.0","File":"JellyDockSetup-99.0.0.exe","Sha256":"%s","Size":%s,"Published":"%s","Notes":"Update server stand-in."}\n' \
    "$(sha256sum "$UPDATE/JellyDockSetup-99.0.0.exe" | cut -d' ' -f1)" "$(stat -c %s "$UPDATE/JellyDockSetup-99.0.0.exe")" \
    "$(date -u +%Y-%m-%dT%H:%M:%SZ)" >"$UPDATE/manifest.json"
fi
if ! answers "$JellyDock__UpdateUrl"; then
  daemon /var/log/jellydock-update.log python3 -m http.server 8765 --bind 127.0.0.1 --directory "$UPDATE"
  wait_for answers "$JellyDock__UpdateUrl"
fi

# ---- Hyper-V stand-in state (the module seeds it on first use) ----
[ -f "$JELLYDOCK_HYPERV_STATE" ] || pwsh -NoProfile -NonInteractive -Command 'Get-VM | Out-Null'

# ---- a docker_engine pipe left by a service that was killed (no one answers on it) ----
pipe=/tmp/CoreFxPipe_docker_engine
[ ! -S "$pipe" ] || python3 -c 'import socket, sys; socket.socket(socket.AF_UNIX).connect(sys.argv[1])' "$pipe" 2>/dev/null || rm -f "$pipe"
