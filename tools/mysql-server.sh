#!/usr/bin/env bash
# Starts a MySQL server for the tests, unpacked from Debian's packages into a folder (nothing is
# installed system-wide), or stops it.
#   tools/mysql-server.sh start [FOLDER] [PORT]   prints HOST:PORT; root has no password
#   tools/mysql-server.sh stop  [FOLDER] [PORT]
set -euo pipefail
cmd=${1:?usage: mysql-server.sh start|stop [FOLDER] [PORT]}
root=$(mkdir -p "${2:-.mysql}" && cd "${2:-.mysql}" && pwd); port=${3:-3391}
data=$root/data-$port; sock=$root/mysqld-$port.sock; pidfile=$root/server-$port.pid
if [ "$cmd" = stop ]; then
  [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null; rm -f "$pidfile"
  exit 0
fi
arch=$(dpkg-architecture -qDEB_HOST_MULTIARCH 2>/dev/null || gcc -print-multiarch)
if [ ! -x "$root/usr/sbin/mysqld" ]; then
  mkdir -p "$root/apt/lists/partial" "$root/debs"
  # the machine's own first Debian source, with the suite changed to sid
  sed -E 's/^Suites:.*/Suites: sid/' /etc/apt/sources.list.d/debian.sources | awk '/^Types:/{n++} n==1' > "$root/apt/sid.sources"
  o=(-o Dir::Etc::sourcelist="$root/apt/sid.sources" -o Dir::Etc::sourceparts=- -o Dir::State::Lists="$root/apt/lists" -o Debug::NoLocking=1)
  apt-get "${o[@]}" update -qq
  pkgs=$(apt-cache "${o[@]}" depends --recurse --no-recommends --no-suggests --no-conflicts --no-breaks \
           --no-replaces --no-enhances mysql-server-core | grep -E '^[a-z0-9]' | grep -v -e ':any' -e perl | sort -u)
  (cd "$root/debs" && apt-get "${o[@]}" download $pkgs >/dev/null 2>&1)
  for d in "$root"/debs/*.deb; do dpkg -x "$d" "$root"; done
fi
lib=$root/usr/lib/$arch; ld=$(ls "$lib"/ld-linux-*.so.* | head -1)
mysqld=("$ld" --library-path "$lib" "$root/usr/sbin/mysqld" --no-defaults --basedir="$root/usr"
        --lc-messages-dir="$root/usr/share/mysql" --datadir="$data" --user=root --secure-file-priv=)
[ -d "$data/mysql" ] || { rm -rf "$data"; "${mysqld[@]}" --initialize-insecure > "$root/init-$port.log" 2>&1; }
"${mysqld[@]}" --socket="$sock" --port="$port" --bind-address=127.0.0.1 --mysqlx=OFF \
  --pid-file="$root/mysqld-$port.pid" > "$root/server-$port.log" 2>&1 &
echo $! > "$pidfile"
for _ in $(seq 90); do grep -q 'ready for connections' "$root/server-$port.log" && break; sleep 1; done
grep -q 'ready for connections' "$root/server-$port.log" || { tail -20 "$root/server-$port.log" >&2; exit 1; }
echo "127.0.0.1:$port"
