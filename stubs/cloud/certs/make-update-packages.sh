#!/bin/sh
# Test material for the update package's Authenticode check (stand-in for the vendor's code-signing
# certificate and its issuing CA): makes, in this folder, a CA "CN=Stand-in Code Signing CA" (the
# issuer App.config's CertificateIssuer names), a code-signing certificate it issues, a second CA
# "CN=Untrusted Code Signing CA" with its own signer, and signs a tiny PE program with each (Mono
# reads Authenticode from PE files only, so the ".msi" served is a signed .exe):
#   ../files/update.msi            signed by the trusted CA's certificate (the agent installs it)
#   ../files/update-untrusted.msi  signed by the untrusted CA's certificate (the agent refuses it)
# Needs openssl, osslsigncode (apt-get install -y osslsigncode) and mcs (mono-complete).
# Run with "new" to make new keys; without it the existing keys and certificates are reused.
set -e
cd "$(dirname "$0")"

if [ "$1" = new ] || [ ! -f standin-ca.crt ]; then
    for ca in standin untrusted; do
        [ $ca = standin ] && name="Stand-in" || name="Untrusted"
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout $ca-ca.key -out $ca-ca.crt \
            -subj "/CN=$name Code Signing CA" \
            -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign
        openssl req -newkey rsa:2048 -nodes -keyout $ca-signing.key -out $ca-signing.csr \
            -subj "/CN=Stand-in Update Publisher"
        printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning\n' > ext.cnf
        openssl x509 -req -in $ca-signing.csr -CA $ca-ca.crt -CAkey $ca-ca.key -set_serial 0x$(openssl rand -hex 8) \
            -days 3650 -extfile ext.cnf -out $ca-signing.crt
        rm -f $ca-signing.csr ext.cnf
    done
fi

tmp=$(mktemp -d)
printf '%s\n' 'class Update { static void Main() { System.Console.WriteLine("Stand-in update package"); } }' > $tmp/update.cs
mcs -out:$tmp/update.exe $tmp/update.cs
for ca in standin untrusted; do
    [ $ca = standin ] && out=../files/update.msi || out=../files/update-untrusted.msi
    rm -f $out
    osslsigncode sign -certs $ca-signing.crt -key $ca-signing.key -ac $ca-ca.crt -n "Stand-in update" \
        -in $tmp/update.exe -out $out
done
rm -rf $tmp
