#!/usr/bin/env bash
# Stand-in for an install of SQL Server Management Studio 2012 and 2014: sets InstallDir of SSMS
# 11.0 and 12.0 in Mono's registry of this user ($HOME/.mono/registry) to the folder given
# (default: this one), which is to hold an ssms.pkgdef like the one beside this script.
dir=$(cd "${1:-$(dirname "$0")}" && pwd)
for version in 11.0 12.0; do
  key="$HOME/.mono/registry/CurrentUser/software/microsoft/sql server management studio/${version}_config"
  mkdir -p "$key"
  echo "<values><value name=\"InstallDir\" type=\"string\">$dir</value></values>" > "$key/values.xml"
done
