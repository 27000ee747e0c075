#!/bin/sh
# Sets up what the service needs on Debian (Mono, MariaDB and its ORFLog database), then:
#   ./run.sh test    builds the service and its tests and runs the tests under Mono
#   ./run.sh start   builds the service and runs it in the foreground; Ctrl+C or SIGTERM stops it
set -e
cd "$(dirname "$0")"
root=$(pwd)
sudo=
[ "$(id -u)" = 0 ] || sudo=sudo

case "$1" in
    test|start) ;;
    *) echo "Usage: $0 test|start" >&2; exit 2 ;;
esac

missing=
for package in mono-devel mono-4.0-service mariadb-server; do
    dpkg -s $package >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    $sudo apt-get update
    $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

# MariaDB stands in for SQL Server; the user and password are the ones src/App.config names.
if ! $sudo mariadb-admin ping >/dev/null 2>&1; then
    $sudo service mariadb start
    tries=0
    until $sudo mariadb-admin ping >/dev/null 2>&1; do
        tries=$((tries + 1))
        [ $tries -lt 60 ] || { echo "MariaDB did not start" >&2; exit 1; }
        sleep 1
    done
fi
$sudo mariadb -e "CREATE DATABASE IF NOT EXISTS ORFLog;
    CREATE USER IF NOT EXISTS 'orflog'@'localhost' IDENTIFIED BY 'orflog-pass';
    GRANT ALL ON ORFLog.* TO 'orflog'@'localhost';"
$sudo mariadb ORFLog < src/ORFLog.sql

# The folder that src/App.config's ORFLogFolder names, and the folder of Mono's local event log.
mkdir -p /var/tmp/ORFLog
export MONO_EVENTLOG_TYPE="local:$root/eventlog"

if [ "$1" = test ]; then
    dotnet build tests
    packages=${NUGET_PACKAGES:-$HOME/.nuget/packages}
    mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
        tests/bin/Debug/net48/ORFLogToDbService.Tests.dll
else
    dotnet build src
    # mono-service stops the service through OnStop on SIGTERM; Ctrl+C is handed on as one.
    mono-service --no-daemon -l:"$root/src/bin/ORFLogToDbService.lock" \
        src/bin/Debug/net48/ORFLogToDbService.exe &
    service=$!
    trap 'kill -TERM $service' INT TERM
    wait $service || wait $service
fi
