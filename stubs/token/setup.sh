#!/usr/bin/env bash
# Sets up a stand-in for the hardware token (eToken) that Pkcs11Signature loads from
# %windir%\System32\eTPKCS11.dll: a SoftHSM2 token at slot 0 in the folder given, holding an RSA key pair and its
# certificate under CKA_ID 01, and a DSA key pair and its certificate under CKA_ID 02. The certificates,
# token.cer and token-dsa.cer, also go into the user's store, as a token's middleware would put them there.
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
# DSA with a 1024-bit p and a 160-bit q, sizes that SoftHSM2 takes, signed with SHA-1, which Mono's X509Chain reads.
openssl genpkey -genparam -algorithm DSA -pkeyopt dsa_paramgen_bits:1024 -pkeyopt dsa_paramgen_q_bits:160 -out dsa.params 2> /dev/null
openssl req -x509 -newkey dsa:dsa.params -nodes -keyout dsa.key -out dsa.pem -days 365 -sha1 -subj "/CN=Token DSA $(date +%s%N)" 2> /dev/null
openssl pkcs8 -topk8 -nocrypt -in dsa.key -out dsa.p8
openssl x509 -in dsa.pem -outform DER -out token-dsa.cer
softhsm2-util --import dsa.p8 --token garretra --label dsa --id 02 --pin "$pin" > /dev/null
pkcs11-tool --module "$module" --login --pin "$pin" --write-object token-dsa.cer --type cert --id 02 --label dsa > /dev/null 2>&1
certmgr -add -c My token-dsa.cer > /dev/null
ln -sf "$module" "$dir/System32\\eTPKCS11.dll"
