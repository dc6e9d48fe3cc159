#!/usr/bin/env bash
# Runs one instance of the Umbraco site with its own content root /work/main/sites/NAME
# (own SQLite file umbraco/Data/Umbraco.sqlite.db, own umbraco/Data/TEMP, own wwwroot/media, own umbraco/Logs).
# usage: site/start.sh PORT NAME [VAR=value ...]
#   site/start.sh 5001 local
#   site/start.sh 5002 remote uSync__Publisher__Settings__IncomingEnabled=true
# Builds the site first (serialised by a lock, so two starts at once are safe; NOBUILD=1 skips it),
# then runs in the foreground (put it in the background with & or nohup). Stop it with Ctrl-C / kill PID.
set -euo pipefail
PORT=${1:?usage: start.sh PORT NAME [VAR=value ...]}
NAME=${2:?usage: start.sh PORT NAME [VAR=value ...]}
shift 2
SITE=$(cd "$(dirname "$0")" && pwd)
ROOT=$(dirname "$SITE")
DATA="$ROOT/sites/$NAME"
CONFIG=${CONFIGURATION:-Debug}

if [ "${NOBUILD:-}" != 1 ]; then
  mkdir -p "$ROOT/sites"
  flock "$ROOT/sites/.build.lock" dotnet build "$SITE/uSync.Publisher.Site.csproj" -c "$CONFIG" -v q -nologo >&2
fi

# The content root holds a copy of the settings (made at each start, since Umbraco writes its Id into it) and the data.
mkdir -p "$DATA/wwwroot/media" "$DATA/umbraco/Data"
# An empty SQLite file lets the unattended install start at once (without it Umbraco waits ~5 s for the database).
[ -e "$DATA/umbraco/Data/Umbraco.sqlite.db" ] || : > "$DATA/umbraco/Data/Umbraco.sqlite.db"
for f in "$SITE"/appsettings.json "$SITE"/appsettings.*.json; do [ -e "$f" ] || continue; cp "$f" "$DATA/$(basename "$f")"; done

cd "$DATA"
exec env ASPNETCORE_ENVIRONMENT="${ASPNETCORE_ENVIRONMENT:-Development}" \
  Umbraco__CMS__WebRouting__UmbracoApplicationUrl="http://127.0.0.1:$PORT/" "$@" \
  dotnet "$SITE/bin/$CONFIG/net10.0/uSync.Publisher.Site.dll" \
  --contentRoot "$DATA" --webroot "$DATA/wwwroot" --urls "http://127.0.0.1:$PORT"
