#!/usr/bin/env bash
# Stand-in for the Windows host, not part of the suite: Wine (Debian's wine64) runs the Windows
# build in bin/, with the machine-level environment variables set in Wine's registry, drive E:
# mapped to a folder with more than 50 GiB free, the mysqldump stand-in on Wine's PATH, and
# MariaDB on 127.0.0.1:3306 loaded with the schema.
#
#   stubs/host.sh prepare                   start MariaDB (if it is not up), load the schema, map E:
#   stubs/host.sh run PROGRAM [ARGS...]     prepare the host, then run bin/PROGRAM.exe under Wine
#                                           (HOST_BIN names another build folder)
#   stubs/host.sh drive LETTER SIZE         map drive LETTER: to a tmpfs of SIZE at HOST_STATE/LETTER
#
# Folders, as Linux paths: HOST_CONFIG (CALRINOR_CONFIG), HOST_BACKUP (CALRINOR_BACKUP) and
# HOST_VIS_DATA (VIS_DATA, unset when empty). Defaults lie under HOST_STATE, and the backup
# folder lies on drive E: (HOST_STATE/e; a mapped HOST_STATE/x is drive X:).
# WINEPATH (default: the mysqldump stand-in) is Wine's PATH.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
STATE=${HOST_STATE:-/tmp/calrinor-host}
export WINEPREFIX=${WINEPREFIX:-$STATE/wine} WINEDEBUG=-all
export WINEPATH=${WINEPATH-$(sed 's|/|\\|g; s|^|Z:|' <<<"$ROOT/stubs/bin/mysqldump")}
SQL="mariadb -h127.0.0.1 -P3306 -uroot"
mkdir -p "$STATE"

winpath() { sed -E 's|^'"$STATE"'/([a-y])(/\|$)|\U\1\E:/|; s|^/|Z:/|; s|/|\\|g' <<<"$1"; }

db() {
  if ! $SQL -N -e 'select @@old_mode' 2>/dev/null | grep -q NO_NULL_COLLATION_IDS; then
    # A server started without the flags MySql.Data needs (the package's own) is stopped first.
    mariadb-admin -uroot shutdown 2>/dev/null || true
    [ -d "$STATE/mariadb/mysql" ] || mariadb-install-db --user=root --datadir="$STATE/mariadb" >/dev/null
    mariadbd --user=root --datadir="$STATE/mariadb" --socket="$STATE/mariadb.sock" --bind-address=127.0.0.1 \
      --port=3306 --skip-grant-tables --old-mode=UTF8_IS_UTF8MB3,NO_NULL_COLLATION_IDS >"$STATE/mariadb.log" 2>&1 &
    for _ in $(seq 60); do $SQL -e 'select 1' >/dev/null 2>&1 && break; sleep 1; done
  fi
  $SQL < "$ROOT/002_Reference/tornado_db.sql"
}

drive() {
  mkdir -p "$STATE/$1"
  if ! mountpoint -q "$STATE/$1"; then mount -t tmpfs -o size="$2" tmpfs "$STATE/$1" 2>/dev/null || true; fi
  if [ "$(readlink "$WINEPREFIX/dosdevices/$1:")" != "$STATE/$1" ]; then
    [ -e "$WINEPREFIX/dosdevices" ] || wineboot -i >/dev/null 2>&1
    wineserver -w # Wine reads its drives when its server starts.
    ln -sfn "$STATE/$1" "$WINEPREFIX/dosdevices/$1:"
  fi
}

machine_env() {
  local config=${HOST_CONFIG:-$STATE/config} backup=${HOST_BACKUP:-$STATE/e/VPTEKCONFIG} vis=${HOST_VIS_DATA:-}
  [ -n "${HOST_BACKUP:-}" ] || mkdir -p "$backup"
  local reg="$STATE/env.reg"
  {
    printf 'REGEDIT4\n\n[HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\Session Manager\\Environment]\n'
    printf '"CALRINOR_CONFIG"="%s"\n' "$(winpath "$config" | sed 's|\\|\\\\|g')"
    printf '"CALRINOR_BACKUP"="%s"\n' "$(winpath "$backup" | sed 's|\\|\\\\|g')"
    if [ -n "$vis" ]; then printf '"VIS_DATA"="%s"\n' "$(winpath "$vis" | sed 's|\\|\\\\|g')"; else printf '"VIS_DATA"=-\n'; fi
  } >"$reg"
  wine regedit /S "$(winpath "$reg")"
}

case "${1:-}" in
  prepare) db; drive e 100g ;;
  run)
    shift; program=$1; shift
    db; drive e 100g; machine_env
    exec wine "${HOST_BIN:-$ROOT/bin}/$program.exe" "$@" ;;
  drive) drive "$2" "$3" ;;
  *) sed -n '2,15p' "$0"; exit 2 ;;
esac
