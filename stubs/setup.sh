#!/usr/bin/env bash
# Builds the program and its stand-ins for the Windows host into build/ (nothing of the machine is
# touched): native and assembly stand-ins, a test code-signing root with Microsoft, ZentaVik, BriveMex
# and Contoso signers, the signed installer stand-ins the meta proxy serves, the proxy's certificate
# from the stand-in ZentaVik CA, and Mono's trust store (both roots) under build/xdg.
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
if [ ! -f root.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout root.key -out root.crt -days 3650 \
    -subj "/CN=WebBootstrapper Test Code Signing Root" 2>/dev/null
  for signer in "Microsoft Corporation" ZentaVik BriveMex Contoso; do
    file=${signer%% *}
    openssl req -newkey rsa:2048 -nodes -keyout "$file.key" -out "$file.csr" -subj "/CN=$signer/O=$signer" 2>/dev/null
    openssl x509 -req -in "$file.csr" -CA root.crt -CAkey root.key -CAcreateserial -days 3650 -out "$file.crt" \
      -extfile <(printf 'extendedKeyUsage=codeSigning\n') 2>/dev/null
  done
  openssl x509 -inform DER -in "$repo/src/WebBootstrapper/SimpleMetaProxy/ZentaVikCA.crt" -out zentavik-ca.crt
  openssl req -newkey rsa:2048 -nodes -keyout proxy.key -out proxy.csr -subj "/CN=127.0.0.1" 2>/dev/null
  openssl x509 -req -in proxy.csr -CA zentavik-ca.crt -CAkey "$stubs/zentavik-ca.key" -CAcreateserial -days 3650 \
    -out proxy.crt -extfile <(printf 'subjectAltName=IP:127.0.0.1,DNS:127.0.0.1\n') 2>/dev/null
  cat root.crt zentavik-ca.crt > trust.pem
  XDG_CONFIG_HOME=$build/xdg cert-sync --quiet --user trust.pem
fi

# installer.cs <assembly name> <signer>; "-" leaves it unsigned
installer() {
  mcs -nologo -out:"$build/unsigned/$1.exe" "$stubs/installer.cs"
  [ "$2" = - ] && return
  osslsigncode sign -certs "$2.crt" -key "$2.key" -in "$build/unsigned/$1.exe" \
    -out "$build/www/windows/webinstaller/8/$1.exe" >/dev/null
}
installer ndp48-web Microsoft
installer WebInstaller ZentaVik
installer WebInstaller_beta BriveMex
installer WebInstaller_dev ZentaVik
