#!/bin/sh
# Stand-in for the AldeVel installer (MSI) on Linux; run it as root. It copies the built programs into the installation
# folder the code expects (InstalledHost.Folder = $ProgramFiles/AldeVel, /opt/AldeVel when ProgramFiles is unset) and
# registers the AldeVelHost service as the Service Control Manager keeps it (HKLM\SYSTEM\CurrentControlSet\Services\
# AldeVelHost, ImagePath), here in Mono's registry, with the policy key every Windows has for Ctrl+Alt+Delete.
# mono-service then stands in for the Service Control Manager (002_AldeVel/src/ServiceController.cs).
set -e
bin=${1:?usage: install.sh <built bin folder>}
folder="${ProgramFiles:-/opt}/AldeVel"
mkdir -p "$folder"
cp -a "$bin"/. "$folder"/
registry=/etc/mono/registry/LocalMachine
service="$registry/system/currentcontrolset/services/aldevelhost"
mkdir -p "$service" "$registry/software/microsoft/windows/currentversion/policies/system"
printf '<values>\n<value name="ImagePath" type="string">&quot;%s/AldeVel Host.exe&quot;</value>\n</values>\n' "$folder" > "$service/values.xml"
echo "Installed to $folder; service AldeVelHost registered."
