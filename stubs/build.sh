#!/usr/bin/env bash
# Builds the stand-ins: stubs/win32 (one shared library for the Windows DLLs), stubs/wmi
# (System.Management, loaded by MONO_PATH) and stubs/camera (the camera and the package maker),
# and writes stubs/mono.config, a copy of Mono's global config that maps the Windows DLL names
# to the library.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -Wall -o "$here/win32/libvtwin32.so" "$here"/win32/*.c -lX11 -lpthread
lib="$here/win32/libvtwin32.so"
{
  grep -v '</configuration>' /etc/mono/config
  for dll in 'kernel32.dll' 'user32.dll' 'setupapi.dll' 'x86\DIFxAPI.dll' 'amd64\DIFxAPI.dll' \
             'ia64\DIFxAPI.dll' 'x86\extract.dll' 'amd64\extract.dll'; do
    echo "	<dllmap dll=\"i:$dll\" target=\"$lib\" os=\"!windows\"/>"
  done
  echo '</configuration>'
} > "$here/mono.config"
# WMI: signed with the public key of Mono's own System.Management, so that Mono takes it in its place
sn -q -e /usr/lib/mono/4.5/System.Management.dll "$here/wmi/System.Management.pub"
mcs -nologo -target:library -keyfile:"$here/wmi/System.Management.pub" -delaysign+ \
    -out:"$here/wmi/System.Management.dll" "$here/wmi/System.Management.cs"
dotnet build "$here/camera" -nologo -v q
