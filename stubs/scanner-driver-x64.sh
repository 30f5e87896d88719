#!/bin/sh
# Stand-in for the scanner driver's 64-bit installer: registers the driver's key in Mono's
# emulated registry (MONO_REGISTRY_PATH), as the real installer does in the Windows registry.
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/motorola/motorola scanners/corescanner" && echo "Scanner driver installed"
