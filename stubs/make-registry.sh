#!/usr/bin/env bash
# Stand-in for what the BricsCAD and CAE Evvolia installers leave in the registry (they are not rebuilt).
# Usage: MONO_REGISTRY_PATH=DIR make-registry.sh <folder of evvolial.exe> [<x.y> ...]
# Makes, in Mono's registry under DIR (key folders are lowercase there): HKLM\Software\Bricsys\ObjectDRX\V23
# and \V24, each with Applications, and HKLM\Software\Evvolia\CAE-Evvolia-<x.y> (2.1 unless versions are
# given) with Preprocessor = <folder>/evvolia.exe.
set -e
: "${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to a folder of your own}"
software=$MONO_REGISTRY_PATH/LocalMachine/software
folder=$(cd "$1" && pwd)
shift
mkdir -p "$software"/bricsys/objectdrx/v2{3,4}/applications
for version in "${@:-2.1}"; do
  mkdir -p "$software/evvolia/cae-evvolia-$version"
  printf '<values>\n<value name="Preprocessor" type="string">%s/evvolia.exe</value>\n</values>\n' "$folder" \
    > "$software/evvolia/cae-evvolia-$version/values.xml"
done
