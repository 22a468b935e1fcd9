#!/bin/sh
# The site import session (example/site.txt) on the example host, with the site-data server of
# stubs/sitedata answering on port 5090, where the plug-in's GIS settings point. The server stops
# when the session ends. The host runs the UI work of the background import between command lines,
# so the session is typed a line a second, as a user would: its empty lines (Enter) let the import
# finish before the texture swap.
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/sitedata -v quiet -nologo
dotnet build example -v quiet -nologo
dotnet stubs/sitedata/bin/Debug/net10.0/sitedata.dll &
server=$!
trap 'kill $server' EXIT
while IFS= read -r line; do sleep 1; echo "$line"; done < example/site.txt | dotnet run --no-build --project example
