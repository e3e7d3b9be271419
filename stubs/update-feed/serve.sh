#!/bin/bash
# Serves version N+1 of this project (default 0.10.14; the build itself is 0.10.13) from the update feed stand-in as
# https://remote-updates.example/ (portable), https://updates.example/ and https://update-service.example/ (installed) on
# this machine, and puts the
# Windows Installer stand-in (stubs/install/msiexec.exe) on PATH. Run as root from the repository root after the build:
#   bash stubs/update-feed/serve.sh [version] [--tampered | --other-key]
# It points the code's own host names at 127.0.0.1 (/etc/hosts) and makes Mono trust a local test CA (cert-sync);
# the update code and its checks stay as they are. --tampered changes one byte of the served file after signing,
# --other-key signs with a fresh key that the app does not know: both must be refused by the app.
set -e -o pipefail
VERSION=${1:-0.10.14}; MODE=$2; ROOT=$(pwd); WORK=/tmp/aldevel-update-feed
mkdir -p $WORK/src $WORK/feed
tar --exclude=./bin --exclude=./obj --exclude=./.git -cf - . | tar -xf - -C $WORK/src
(cd $WORK/src && dotnet build AldeVel.slnx -p:Version=$VERSION -v q -nologo | grep -E "error|Elapsed")
tar -czf $WORK/setup.tar.gz --exclude='UpdateFeed*' -C $WORK/src/bin .
KEY=$ROOT/stubs/update-feed/signing-key.xml
if [ "$MODE" = "--other-key" ]; then
  KEY=$WORK/other-key.xml
  csharp -e 'var r=new System.Security.Cryptography.RSACryptoServiceProvider(2048); System.IO.File.WriteAllText("'$KEY'", r.ToXmlString(true));'
fi
rm -rf $WORK/feed/*
mono $WORK/src/bin/UpdateFeed.exe make $WORK/src/bin/AldeVel.exe $WORK/feed $KEY $WORK/setup.tar.gz
if [ "$MODE" = "--tampered" ]; then
  F=$(ls $WORK/feed/MB-Remote-*.exe); printf '\x00' | dd of=$F bs=1 seek=1000 count=1 conv=notrunc status=none
fi
if [ ! -f $WORK/feed.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=AldeVel update feed test CA" -keyout $WORK/ca.key -out $WORK/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=remote-updates.example" -keyout $WORK/feed.key -out $WORK/feed.csr 2>/dev/null
  printf "subjectAltName=DNS:remote-updates.example,DNS:updates.example,DNS:update-service.example\nextendedKeyUsage=serverAuth\n" > $WORK/ext.cnf
  openssl x509 -req -in $WORK/feed.csr -CA $WORK/ca.crt -CAkey $WORK/ca.key -CAcreateserial -days 30 -extfile $WORK/ext.cnf -out $WORK/feed.crt 2>/dev/null
  openssl pkcs12 -export -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey $WORK/feed.key -in $WORK/feed.crt -out $WORK/feed.pfx
  cp $WORK/ca.crt /usr/local/share/ca-certificates/aldevel-update-feed-test.crt && update-ca-certificates >/dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
install -m 755 $ROOT/stubs/install/msiexec.exe /usr/local/bin/msiexec.exe
for name in remote-updates.example updates.example update-service.example; do grep -q " $name" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts; done
exec mono $WORK/src/bin/UpdateFeed.exe serve $WORK/feed $WORK/feed.pfx 443
