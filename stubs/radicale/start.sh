#!/bin/sh
# Stand-in for iCloud contacts (CardDAV): creates the address book of the user in "users" in the
# storage folder, then runs Debian's radicale on 127.0.0.1 with "config".
# Usage: stubs/radicale/start.sh [storage folder, default /tmp/aicrm-radicale] [port, default 5232]
set -e
here=$(cd "$(dirname "$0")" && pwd)
storage=${1:-/tmp/aicrm-radicale}
book="$storage/collection-root/$(head -n 1 "$here/users" | cut -d: -f1)/contacts"
mkdir -p "$book"
[ -f "$book/.Radicale.props" ] || printf '{"tag": "VADDRESSBOOK", "D:displayname": "連絡先"}' > "$book/.Radicale.props"
exec radicale --config "$here/config" --auth-htpasswd-filename "$here/users" \
    --storage-filesystem-folder "$storage" --server-hosts "127.0.0.1:${2:-5232}"
