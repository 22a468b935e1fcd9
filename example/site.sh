#!/bin/sh
# The site import session (example/site.txt) on the example host, with the site-data server of
# stubs/sitedata answering on port 5090, where the plug-in's GIS settings point. The server stops
# when the session ends.
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/sitedata -v quiet -nologo
dotnet stubs/sitedata/bin/Debug/net10.0/sitedata.dll &
server=$!
trap 'kill $server' EXIT
dotnet run --project example < example/site.txt
