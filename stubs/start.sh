#!/usr/bin/env bash
# Starts what the program and its tests need on this machine: MariaDB (installed with apt-get when
# missing), the databases and their user, and the stand-in servers (stubs/Servers) on port 5080.
# Running it twice is harmless: what already runs is left alone.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mariadbd >/dev/null 2>&1; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
  nohup mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 >/tmp/douyin-mariadb.log 2>&1 &
  for _ in $(seq 60); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
  mariadb-admin ping --silent >/dev/null
fi

mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS douyin_logistics CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS douyin_logistics_test CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'douyin'@'localhost' IDENTIFIED BY 'douyin_dev_pw';
CREATE USER IF NOT EXISTS 'douyin'@'127.0.0.1' IDENTIFIED BY 'douyin_dev_pw';
GRANT ALL ON douyin_logistics.* TO 'douyin'@'localhost', 'douyin'@'127.0.0.1';
GRANT ALL ON douyin_logistics_test.* TO 'douyin'@'localhost', 'douyin'@'127.0.0.1';
SQL

if [ -d stubs/Servers ] && ! curl -s -o /dev/null http://localhost:5080/; then
  nohup dotnet run -c Release --project stubs/Servers --urls http://localhost:5080 >/tmp/douyin-standins.log 2>&1 &
  for _ in $(seq 120); do curl -s -o /dev/null http://localhost:5080/ && break; sleep 1; done
  curl -s -o /dev/null http://localhost:5080/ || { cat /tmp/douyin-standins.log; exit 1; }
fi
echo "MariaDB and the stand-in servers are up"
