#!/bin/sh
# Restores and builds with the network, then runs the tests in a private network namespace that
# has only loopback, with multicast routed to it, so UDP discovery never reaches a real network.
set -e
cd "$(dirname "$0")"
dotnet build tests
exec unshare -n sh -c 'ip link set lo up && ip link set lo multicast on && ip route add 224.0.0.0/4 dev lo && exec dotnet test tests --no-build'
