#!/usr/bin/env bash
# Makes the stand-in payload (payload.zip, payload-manifest.txt) from App/client.pyc and
# pythonw.cs, signs the manifest with a new throwaway 3072-bit RSA key (SHA-256, PKCS#1 v1.5), and
# writes the two hashes, the public key and the signature into 001_part/src/PayloadTrust.cs and
# ManifestTrust.cs. The private key is deleted; run it again to replace all of them together.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
src="$here/../../001_part/src"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/App" "$work/Runtime"
cp "$here/App/client.pyc" "$work/App/"
mcs -nologo -out:"$work/Runtime/pythonw.exe" "$here/pythonw.cs"
rm -f "$here/payload.zip"
# File entries only (-D): Install extracts every entry as a file.
(cd "$work" && zip -q -X -D "$here/payload.zip" App/client.pyc Runtime/pythonw.exe &&
    sha256sum App/client.pyc Runtime/pythonw.exe) > "$here/payload-manifest.txt"
openssl genrsa -out "$work/key.pem" 3072 2>/dev/null
signature=$(openssl dgst -sha256 -sign "$work/key.pem" "$here/payload-manifest.txt" | base64 -w0)
modulus=$(openssl rsa -in "$work/key.pem" -noout -modulus | cut -d= -f2 | basenc -d --base16 | base64 -w0)
payload=$(sha256sum "$here/payload.zip" | cut -d' ' -f1)
manifest=$(sha256sum "$here/payload-manifest.txt" | cut -d' ' -f1)
sed -i -e "/ExpectedManifestHash =/{n;s/\"[0-9a-f]*\"/\"$manifest\"/}" \
    -e "/ExpectedPayloadHash =/{n;s/\"[0-9a-f]*\"/\"$payload\"/}" "$src/PayloadTrust.cs"
sed -i -e "s|\(Modulus = \"\)[^\"]*|\1$modulus|" -e "s|\(Exponent = \"\)[^\"]*|\1AQAB|" \
    -e "s|\(Signature = \"\)[^\"]*|\1$signature|" "$src/ManifestTrust.cs"
