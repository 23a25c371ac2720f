#!/usr/bin/env bash
# The test command: starts the tests' MySQL server, makes the inventory cloud's test host (a network
# namespace joined to this one by a veth pair), runs every test against them, removes both.
set -euo pipefail
cd "$(dirname "$0")/.."
folder=${ZENVITOR_MYSQL_FOLDER:-.mysql}; port=${ZENVITOR_MYSQL_PORT:-3391}
# The test host is named and addressed by the port, so runs on other ports don't meet: a link-local
# /30, 169.254.N.1 here and 169.254.N.2 in the namespace.
ns=zenvitor-cloud-$port; veth=zvc$port; net=169.254.$((port % 250 + 1))
cloud_down() { ip netns del "$ns" 2>/dev/null || true; ip link del "$veth" 2>/dev/null || true; }
trap 'tools/mysql-server.sh stop "$folder" "$port"; cloud_down' EXIT
ZENVITOR_TEST_MYSQL=$(tools/mysql-server.sh start "$folder" "$port")
ZENVITOR_TEST_MYSQL_SOCKET=$(cd "$folder" && pwd)/mysqld-$port.sock
export ZENVITOR_TEST_MYSQL ZENVITOR_TEST_MYSQL_SOCKET
cloud_down
if ip netns add "$ns" && ip link add "$veth" type veth peer name eth0 netns "$ns" &&
   ip addr add "$net.1/30" dev "$veth" && ip link set "$veth" up && ip -n "$ns" link set lo up &&
   ip -n "$ns" addr add "$net.2/30" dev eth0 && ip -n "$ns" link set eth0 up; then
  export ZENVITOR_TEST_CLOUD_NETNS=$ns ZENVITOR_TEST_CLOUD_HOST=$net.2
else
  echo "test.sh: no network namespace for the cloud's test host (needs root and iproute2); its test is skipped" >&2
  cloud_down
fi
dotnet test Zenvitor.slnx "$@"
