#!/usr/bin/env bash
# Sets up a stand-in for the hardware token (eToken) that Pkcs11Signature loads from
# %windir%\System32\eTPKCS11.dll: a SoftHSM2 token at slot 0 in the folder given, holding an RSA key pair and its
# certificate under CKA_ID 01. The certificate, token.cer, also goes into the user's store, as a token's
# middleware would put it there.
# Usage: setup.sh FOLDER PIN; then run with windir=FOLDER and SOFTHSM2_CONF=FOLDER/softhsm2.conf.
set -euo pipefail
dir=$(realpath -m "$1")
pin=$2
module=/usr/lib/softhsm/libsofthsm2.so
mkdir -p "$dir/tokens"
cd "$dir"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > softhsm2.conf
export SOFTHSM2_CONF=$dir/softhsm2.conf
softhsm2-util --init-token --free --label garretra --so-pin "so-$pin" --pin "$pin" > /dev/null
# SoftHSM2 makes the slot id from the token's serial; the code opens slot 0.
serial=$(softhsm2-util --show-slots | awk '/Serial number:/ && $3 != "" { print $3; exit }')
perl -pi -e "s/$serial/0000000000000000/g" tokens/*/token.object
openssl req -x509 -newkey rsa:2048 -nodes -keyout token.key -out token.pem -days 365 -sha256 -subj "/CN=Token $(date +%s%N)" 2> /dev/null
openssl pkcs8 -topk8 -nocrypt -in token.key -outform DER -out token.key.der
openssl pkey -in token.key -pubout -outform DER -out token.pub.der
openssl x509 -in token.pem -outform DER -out token.cer
for object in privkey:token.key.der pubkey:token.pub.der cert:token.cer; do
    pkcs11-tool --module "$module" --login --pin "$pin" --write-object "${object#*:}" --type "${object%%:*}" --id 01 --label token > /dev/null 2>&1
done
certmgr -add -c My token.cer > /dev/null
ln -sf "$module" "$dir/System32\\eTPKCS11.dll"
