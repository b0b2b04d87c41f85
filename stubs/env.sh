# Settings that point JellyDock at the Linux stand-in of its Windows/Hyper-V host (brought up by stubs/up.sh).
# Source it from bash: . stubs/env.sh
JD_STUBS=$(cd "$(dirname "${BASH_SOURCE:-$0}")" && pwd)
case ":$PATH:" in *":$HOME/.dotnet/tools:"*) ;; *) PATH="$HOME/.dotnet/tools:$PATH" ;; esac
case ":${PSModulePath:-}:" in *":$JD_STUBS/ps:"*) ;; *) PSModulePath="$JD_STUBS/ps${PSModulePath:+:$PSModulePath}" ;; esac
export PATH PSModulePath JD_STUBS
export JELLYDOCK_HYPERV_STATE=/tmp/jellydock-hyperv.json
export JellyDock__VmPath=/tmp/jellydock-data
export JellyDock__GuestIp=10.77.0.2
export JellyDock__HostIp=10.77.0.1
export JellyDock__UpdateUrl=http://127.0.0.1:8765/manifest.json
export JellyDock__OpenBrowser=false
