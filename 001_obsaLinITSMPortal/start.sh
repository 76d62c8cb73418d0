#!/usr/bin/env bash
# Starts the built portal under Mono on http://127.0.0.1:5000 (build it first: dotnet build ITSMPortal.slnx).
# Runs in the build output, the content root (appsettings.json, web.config for log4net, Views, wwwroot, ScsmData),
# as root: the Mono impersonation of a signed-in user switches the effective uid. Further arguments go to the
# portal, e.g. --urls http://127.0.0.1:5099 or --ITSMPortalSettings:EndUserPortalSettings:EnableAnonymousAccess=true.
set -euo pipefail
cd "$(dirname "$0")/src/bin/Debug/net48"
[ -f obsaLin.ITSMPortal.exe ] || { echo "not built: run dotnet build ITSMPortal.slnx first" >&2; exit 1; }
# Under Mono an impersonation switches the effective uid of the whole process, not of one thread, so files the
# portal writes as its own account (image cache, uploads) may be written while a signed-in user is impersonated.
chmod -R a+rwX wwwroot/App_Data
# Razor compiles the views at run time against the net48 reference assemblies and facades the build copied here.
export DOTNET_REFERENCE_ASSEMBLIES_PATH="$PWD/refs"
# The code builds some file paths with backslashes (MapWwwRootPath, ImageCacheStore); Mono maps them to slashes.
export MONO_IOMAP=all
exec mono obsaLin.ITSMPortal.exe --urls http://127.0.0.1:5000 "$@"
