#!/usr/bin/env bash
# One-time setup: Debian packages, PostgreSQL role and database, Redis.
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update -q
apt-get install -y -q mono-complete libgdiplus redis-server postgresql fonts-dejavu-core poppler-utils
bash "$(dirname "$0")/services.sh"
su postgres -c "psql -tc \"SELECT 1 FROM pg_roles WHERE rolname='alvelix'\"" | grep -q 1 ||
    su postgres -c "psql -c \"CREATE USER alvelix WITH PASSWORD 'alvelix' CREATEDB\""
su postgres -c "psql -tc \"SELECT 1 FROM pg_database WHERE datname='alvelix'\"" | grep -q 1 ||
    su postgres -c "psql -c 'CREATE DATABASE alvelix OWNER alvelix'"
