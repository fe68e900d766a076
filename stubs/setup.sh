#!/usr/bin/env bash
# Makes this machine ready for the client and its stand-ins (stubs/server.py): the Debian packages,
# a self-signed certificate for weixin.qq.com trusted by Mono, and weixin.qq.com mapped to this machine.
set -e
cd "$(dirname "$0")"
need=""
for p in mono-complete xvfb xauth xdg-utils fonts-wqy-zenhei openssl; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need
fi
# One certificate for the whole machine, so that every checkout serves the one Mono trusts.
store=/usr/local/share/weixin-standin
if [ ! -f "$store/cert.pem" ]; then
  mkdir -p "$store"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=weixin.qq.com \
    -addext subjectAltName=DNS:weixin.qq.com -keyout "$store/key.pem" -out "$store/cert.pem"
fi
ln -sfn "$store" certs
cert-sync --quiet "$store/cert.pem"
grep -q '[[:space:]]weixin\.qq\.com' /etc/hosts || echo '127.0.0.1 weixin.qq.com' >> /etc/hosts
