#!/bin/sh
# Remplacant du registre et du Control Plane : fabrique le paquet octopus-core-4.3.2.zip depuis
# stubs/paquet, ecrit les empreintes .sha256 du paquet et de l'agent, puis sert stubs/registre
# sur 127.0.0.1 avec le http.server de python3. Usage : stubs/registre.sh PORT
set -e
cd "$(dirname "$0")/registre"
rm -f octopus-core-4.3.2.zip
(cd ../paquet && python3 -m zipfile -c ../registre/octopus-core-4.3.2.zip artisan public)
for f in octopus-core-4.3.2.zip octopus-agent.ps1; do sha256sum "$f" > "$f.sha256"; done
exec python3 -m http.server "${1:?port}" --bind 127.0.0.1
