#!/usr/bin/env bash
# Runs COMMAND with the speech services' host names pointed at the stand-in server
# (stubs/SpeechServer) on 127.0.0.1:443, whose certificate comes from a throwaway CA. The
# machine's own /etc/hosts and trust store stay untouched: the names are bound over /etc/hosts in
# a private mount namespace, and Mono trusts the CA through a temporary XDG_CONFIG_HOME.
# Standard input passes through to COMMAND; its exit code is this script's.
set -euo pipefail
[ $# -gt 0 ] || { echo "usage: $0 COMMAND..." >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
server=
trap '[ -z "$server" ] || kill "$server" 2>/dev/null; rm -rf "$work"' EXIT
# "stub" is the prefix host for the hosted realtime services' non-default address.
names="openspeech.bytedance.com asr.cloud.tencent.com office-api-ast-dx.iflyaisol.com dashscope.aliyuncs.com stub.cn-beijing.maas.aliyuncs.com"
dotnet build "$here/SpeechServer" -c Release --nologo -v q >/dev/null
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=speech stand-in CA" \
    -keyout "$work/ca.key" -out "$work/ca.pem" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=speech stand-in" -keyout "$work/server.key" -out "$work/server.csr" 2>/dev/null
# The certificate names every host but the test prefix one, which the wildcard covers.
echo "subjectAltName=DNS:$(echo ${names% *} | sed 's/ /,DNS:/g'),DNS:*.cn-beijing.maas.aliyuncs.com" > "$work/san"
openssl x509 -req -in "$work/server.csr" -CA "$work/ca.pem" -CAkey "$work/ca.key" -CAcreateserial -days 2 \
    -extfile "$work/san" -out "$work/server.pem" 2>/dev/null
export XDG_CONFIG_HOME="$work/config"
cert-sync --quiet --user "$work/ca.pem" >/dev/null
dotnet "$here/SpeechServer/bin/Release/net10.0/SpeechServer.dll" "$work/server.pem" "$work/server.key" &
server=$!
for try in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done
{ cat /etc/hosts; for name in $names; do echo "127.0.0.1 $name"; done; } > "$work/hosts"
unshare -m -- sh -c 'mount --bind "$0" /etc/hosts && exec "$@"' "$work/hosts" "$@"
