#!/bin/sh
# Stands in for the Hermes ACP agent's installer: lays out <target-root> (the Hermes root) with the restricted-profile markers.
# Usage: install.sh "${XDG_DATA_HOME:-$HOME/.local/share}/hermes/hermes-agent"
set -e
[ -n "$1" ] || { echo "usage: $0 <target-root>" >&2; exit 2; }
mkdir -p "$1/acp_adapter" "$1/venv/Scripts"
for pair in acp_adapter/session.py:SESSION acp_adapter/server.py:SERVER acp_adapter/entry.py:ENTRY run_agent.py:RUN_AGENT; do
  printf '# Stands in for Hermes %s; carries the restricted DaltaLor ACP profile marker.\nMARKER = "DALTALOR_RESTRICTED_ACP_%s_V1"\n' \
    "${pair%%:*}" "${pair#*:}" > "$1/${pair%%:*}"
done
cp "$(dirname "$0")/hermes_acp.py" "$1/venv/Scripts/hermes-acp.exe"
chmod +x "$1/venv/Scripts/hermes-acp.exe"
