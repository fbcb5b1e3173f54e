#!/bin/bash
# The test command (as root): builds, makes the test LAN of shared/NOTES.md (agent side torvaro-lan 10.77.0.1,
# device side torvaro-dev 10.77.0.2 running snmpd), runs every test inside torvaro-lan with Xvfb, and removes
# the namespaces, snmpd and Xvfb at the end, also when a test fails.
set -e
cd "$(dirname "$0")/.."
dotnet build tests -c Release
dotnet build stubs/wmi -c Release -o build/wmi
dotnet build src/Asset_Client -c Release -p:Version=1.0.1 -o build/v1.0.1
(cd build/v1.0.1 && rm -f ../TorvaRo-1.0.1.zip && python3 -m zipfile -c ../TorvaRo-1.0.1.zip TorvaRo.exe)

cleanup() (
    set +e
    kill $xvfb $(cat build/snmpd.pid 2>/dev/null) 2>/dev/null
    rm -f build/snmpd.pid
    ip netns del torvaro-lan 2>/dev/null
    ip netns del torvaro-dev 2>/dev/null
    true
)
trap cleanup EXIT
cleanup
ip netns add torvaro-lan
ip netns add torvaro-dev
ip link add tr0 type veth peer name tr1
ip link set tr0 netns torvaro-lan
ip link set tr1 netns torvaro-dev
ip -n torvaro-lan addr add 10.77.0.1/24 dev tr0
ip -n torvaro-dev addr add 10.77.0.2/24 dev tr1
for n in torvaro-lan torvaro-dev; do ip -n $n link set lo up; done
ip -n torvaro-lan link set tr0 up
ip -n torvaro-dev link set tr1 up

export TORVARO_SYSDESCR="Linux torvaro-dev $(date +%s) TorvaRo test device"
export TORVARO_PEER_MAC=$(ip netns exec torvaro-dev cat /sys/class/net/tr1/address)
printf 'agentAddress udp:10.77.0.2:161\nrocommunity public\nsysDescr %s\n' "$TORVARO_SYSDESCR" > build/snmpd.conf
ip netns exec torvaro-dev snmpd -f -Lo -C -c build/snmpd.conf -p build/snmpd.pid > build/snmpd.log 2>&1 &
ip netns exec torvaro-lan Xvfb :77 -screen 0 1024x768x24 > build/xvfb.log 2>&1 &
xvfb=$!
sleep 2
ip netns exec torvaro-lan env DISPLAY=:77 dotnet test tests -c Release --no-build
