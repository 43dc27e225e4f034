#!/usr/bin/env bash
# Builds the program and its stand-ins for the Windows host into build/ (nothing of the machine is
# touched): native and assembly stand-ins; a test code-signing root with Microsoft, ZentaVik, BriveMex
# and Contoso signers, and an untrusted root with a ZentaVik signer; the signed installer stand-ins the
# meta proxy serves; the proxy's certificate from the stand-in ZentaVik CA; and Mono's trust store
# (the test root and the ZentaVik CA) under build/xdg.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
build=$repo/build
stubs=$repo/stubs
mkdir -p "$build/stubs" "$build/certs" "$build/unsigned" "$build/www/windows/webinstaller/8"

dotnet build "$repo/src/WebBootstrapper" -c Release -nologo -v q

gcc -shared -fPIC -o "$build/stubs/libkernel32.so" "$stubs/kernel32.c"
gcc -shared -fPIC -o "$build/stubs/libbrowser.so" "$stubs/browser.c" -ldl
mcs -nologo -target:library -out:"$build/stubs/System.Device.dll" "$stubs/System.Device.cs"
mcs -nologo -target:library -out:"$build/stubs/System.Management.dll" "$stubs/System.Management.cs"

cd "$build/certs"
signer() { # NAME SUBJECT CA-CERT CA-KEY EXTENSION
  openssl req -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.csr" -subj "$2" 2>/dev/null
  openssl x509 -req -in "$1.csr" -CA "$3" -CAkey "$4" -CAcreateserial -days 3650 -out "$1.crt" -extfile <(echo "$5") 2>/dev/null
}
if [ ! -f trust.pem ]; then
  for root in root untrusted-root; do
    openssl req -x509 -newkey rsa:2048 -nodes -keyout $root.key -out $root.crt -days 3650 \
      -subj "/CN=WebBootstrapper Test $root" 2>/dev/null
  done
  for name in "Microsoft Corporation" ZentaVik BriveMex Contoso; do
    signer "${name%% *}" "/CN=$name/O=$name" root.crt root.key extendedKeyUsage=codeSigning
  done
  signer untrusted-ZentaVik "/CN=ZentaVik/O=ZentaVik" untrusted-root.crt untrusted-root.key extendedKeyUsage=codeSigning
  openssl x509 -inform DER -in "$repo/src/WebBootstrapper/SimpleMetaProxy/ZentaVikCA.crt" -out zentavik-ca.crt
  signer proxy /CN=127.0.0.1 zentavik-ca.crt "$stubs/zentavik-ca.key" subjectAltName=IP:127.0.0.1,DNS:127.0.0.1
  cat root.crt zentavik-ca.crt > trust.pem
  XDG_CONFIG_HOME=$build/xdg cert-sync --quiet --user trust.pem
fi

# installer.cs built as NAME, signed by SIGNER's certificate into the proxy's folder
installer() { # NAME SIGNER
  mcs -nologo -out:"$build/unsigned/$1.exe" "$stubs/installer.cs"
  rm -f "$build/www/windows/webinstaller/8/$1.exe"
  osslsigncode sign -certs "$2.crt" -key "$2.key" -in "$build/unsigned/$1.exe" \
    -out "$build/www/windows/webinstaller/8/$1.exe" >/dev/null
}
installer ndp48-web Microsoft
installer WebInstaller ZentaVik
installer WebInstaller_beta BriveMex
installer WebInstaller_dev ZentaVik
