#!/usr/bin/env bash
# Stands in for the domain's account set-up: creates the accounts and groups of signin-directory.txt as
# local Unix accounts and groups (under Mono a Windows logon token is a Unix uid, so each account of the
# directory must exist on the machine). Each account joins every group that holds it, directly or through a
# nested group. Creates only what is missing; run as root (.ci/run does).
set -euo pipefail
data="$(dirname "$0")/signin-directory.txt"
declare -A members=()
while IFS=: read -r kind name rest; do
    case "$kind" in
        user) id -u "$name" >/dev/null 2>&1 || useradd --no-create-home --shell /usr/sbin/nologin "$name" ;;
        group) getent group "$name" >/dev/null || groupadd "$name"; members[$name]="$rest" ;;
    esac
done < <(grep -v '^[[:space:]]*#' "$data")

users_of() {
    local member list
    IFS=, read -ra list <<< "${members[$1]}"
    for member in "${list[@]}"; do
        if [[ -n "${members[$member]+set}" ]]; then users_of "$member"; else echo "$member"; fi
    done
}

for group in "${!members[@]}"; do
    for user in $(users_of "$group" | sort -u); do
        id -nG "$user" | tr ' ' '\n' | grep -qx "$group" || usermod -a -G "$group" "$user"
    done
done
