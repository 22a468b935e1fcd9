#!/bin/sh
# The assistant session (example/assistant.txt) on the example host, with the assistant's stand-in
# (stubs/assistant: model, token service, telemetry) answering on port 5080, where the plug-in's
# settings point; the licensing setting names the same host, as AuthService asks it for the
# assistant's tokens (the stand-in refuses every licence request). The server stops when the
# session ends.
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/assistant -v quiet -nologo
dotnet stubs/assistant/bin/Debug/net10.0/AssistantStandIn.dll &
server=$!
trap 'kill $server' EXIT
SYRARIX_LICENSE_SERVER=http://127.0.0.1:5080/ dotnet run --project example < example/assistant.txt
