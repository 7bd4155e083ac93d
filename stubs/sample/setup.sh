#!/bin/bash
# Lays out a server folder for the sample: the service logon file, the census (schema + sample data),
# the spreadsheets in their rule folders, the Google directory file and a stored Google token.
# Usage: setup.sh <serverFolder>   (an existing census there is replaced)
set -e
if [ $# -ne 1 ]; then
    echo "Usage: $0 <serverFolder>" >&2
    exit 2
fi
SAMPLE="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(cd "$SAMPLE/../.." && pwd)"
SERVER="$1"

# Rule IDs of stubs/sample/census.sql.
USERS_RULE=10
ASSETS_RULE=11
GOOGLE_RULE=14
GOOGLE_DEVICES_RULE=15

mkdir -p "$SERVER"
SERVER="$(cd "$SERVER" && pwd)"

printf 'User=admin\nCenSessionFile=census.db\n' > "$SERVER/ServiceLogon.info"

rm -f "$SERVER/census.db"
sqlite3 "$SERVER/census.db" < "$ROOT/000_CensusCore/src/MqCenCore/Census.sql"
sqlite3 "$SERVER/census.db" < "$SAMPLE/census.sql"

mkdir -p "$SERVER/Import/Users/ImportFiles/$USERS_RULE" "$SERVER/Import/Assets/ImportFiles/$ASSETS_RULE"
cp "$SAMPLE/users.csv" "$SERVER/Import/Users/ImportFiles/$USERS_RULE/"
cp "$SAMPLE/assets.csv" "$SERVER/Import/Assets/ImportFiles/$ASSETS_RULE/"

# The Google stand-in's directory (GOOGLE_DIRECTORY_FILE) and the token that the Google rule's flow finds
# in its file data store (GSuite/<rule id>, user id VZGSuiteUser_<rule id>), for the Google people and devices
# rules; valid for ten years from now.
cp "$SAMPLE/google-directory.json" "$SERVER/google-directory.json"
NOW="$(date -u +%Y-%m-%dT%H:%M:%SZ)"
for RULE in $GOOGLE_RULE $GOOGLE_DEVICES_RULE; do
mkdir -p "$SERVER/GSuite/$RULE"
cat > "$SERVER/GSuite/$RULE/Google.Apis.Auth.OAuth2.Responses.TokenResponse-VZGSuiteUser_$RULE" <<EOF
{"access_token":"sample-google-access-token","token_type":"Bearer","expires_in":315360000,"refresh_token":"sample-google-refresh-token","scope":"https://www.googleapis.com/auth/admin.directory.device.chromeos","Issued":"$NOW","IssuedUtc":"$NOW"}
EOF
done

echo "Server folder ready: $SERVER"
