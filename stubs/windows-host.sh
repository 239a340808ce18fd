#!/usr/bin/env bash
# Stand-in for the Windows host (not part of the product): lays out, in a folder outside the checkout,
# what the setup helper finds on Windows, and exports the variables that name it:
#   <folder>/Windows                   C:\Windows: Temp/, Assembly/ (the GAC), Microsoft.NET/Framework/v4.0.30319/Config/machine.config
#   <folder>/registry                  a private Mono registry holding the .NETFramework InstallRoot
#   <folder>/etc/mono                  a copy of Mono's config dir, whose 4.5/machine.config gets a <runtime/> as on Windows
# Use: source stubs/windows-host.sh <folder>
# Exports WinDir, windir, TEMP, TMP, MONO_REGISTRY_PATH and MONO_CFG_DIR.

host="$(mkdir -p "$1" && cd "$1" && pwd)"
windows="$host/Windows"
framework="$windows/Microsoft.NET/Framework"

mkdir -p "$windows/Temp" "$windows/Assembly/GAC_MSIL" "$framework/v4.0.30319/Config" "$host/registry" "$host/etc"

if [ ! -d "$host/etc/mono" ]; then
    cp -r /etc/mono "$host/etc/mono"
    sed -i 's|</configuration>|\t<runtime />\n</configuration>|' "$host/etc/mono/4.5/machine.config"
fi

if [ ! -f "$framework/v4.0.30319/Config/machine.config" ]; then
    printf '<?xml version="1.0" encoding="utf-8"?>\n<configuration>\n  <runtime />\n</configuration>\n' \
        > "$framework/v4.0.30319/Config/machine.config"
fi

# Mono keeps each registry key as a folder (lower case) with a values.xml; a 64-bit process reads Wow6432Node.
for key in software/microsoft/.netframework software/wow6432node/microsoft/.netframework; do
    mkdir -p "$host/registry/LocalMachine/$key"
    printf '<values>\n<value name="InstallRoot" type="string">%s/</value>\n</values>\n' "$framework" \
        > "$host/registry/LocalMachine/$key/values.xml"
done

export WinDir="$windows"
export windir="$windows"
export TEMP="$windows/Temp"
export TMP="$windows/Temp"
export MONO_REGISTRY_PATH="$host/registry"
export MONO_CFG_DIR="$host/etc"
