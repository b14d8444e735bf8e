#!/bin/bash
# Commands area: real PowerShell for the System.Management.Automation stand-in,
# and the cmd.exe stand-in script (stubs/Win32/cmd.exe) on PATH for CommandLineProcess.
_cmd_root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
chmod +x "$_cmd_root/stubs/Win32/cmd.exe"
export PATH="$_cmd_root/stubs/Win32:$HOME/.dotnet/tools:$PATH"
if ! command -v pwsh >/dev/null 2>&1; then
  dotnet tool install -g PowerShell --version 7.6.10 >/dev/null 2>&1 \
    || dotnet tool update -g PowerShell --version 7.6.10 >/dev/null
fi
unset _cmd_root
