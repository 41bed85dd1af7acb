#!/usr/bin/env bash
# Starts PostgreSQL and Redis on 127.0.0.1.
set -e
pg_ctlcluster 15 main start 2>/dev/null || true
redis-cli ping >/dev/null 2>&1 || redis-server --daemonize yes >/dev/null
