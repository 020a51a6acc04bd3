#!/usr/bin/env bash
# Builds every project, starts the LDAP server that stands in for Active Directory (stubs/ldap) on a
# loopback port, runs the tests under Mono, stops the server and exits with the test runner's status.
set -u
cd "$(dirname "$0")"
dotnet build InstallerCustomActions.slnx -c Release || exit 1

port=${LDAP_PORT:-38389}
ldapdir=$(mktemp -d)
trap 'kill "$(cat "$ldapdir/slapd.pid")" 2>/dev/null; rm -rf "$ldapdir"' EXIT
stubs/ldap/start "$ldapdir" "$port" || exit 1

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
MONO_IOMAP=all LDAP_SERVER="127.0.0.1:$port" PATH="$PWD/stubs/bin:$PATH" \
    mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/InstallerCustomActions.Tests/bin/Release/net48/InstallerCustomActions.Tests.dll
