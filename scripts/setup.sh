#!/usr/bin/env bash
# Installs and starts what the tests and examples need on a Debian machine (run as root). Safe to run twice.
set -e
PKGS="mariadb-server"
# 002_BelroMex: embedded Python (Debian's libpython) with openpyxl for the Excel export
PKGS="$PKGS python3 libpython3.11 python3-openpyxl"
# 003_LLMAccess: System.Drawing on Linux
PKGS="$PKGS libgdiplus"
# ReadURL: Selenium with headless chromium
PKGS="$PKGS python3-selenium chromium chromium-driver"
missing=""
for p in $PKGS; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
# MariaDB without systemd
if ! mariadb-admin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mariadbd-safe --user=mysql >/dev/null 2>&1 &)
  for i in $(seq 1 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS backend_test;
CREATE USER IF NOT EXISTS 'backend'@'localhost' IDENTIFIED BY 'backend';
CREATE USER IF NOT EXISTS 'backend'@'127.0.0.1' IDENTIFIED BY 'backend';
GRANT ALL ON backend_test.* TO 'backend'@'localhost';
GRANT ALL ON backend_test.* TO 'backend'@'127.0.0.1';"
