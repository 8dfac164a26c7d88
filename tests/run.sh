#!/usr/bin/env bash
# Runs the built installer as a user does: in a scratch folder, stubs/ first on
# PATH, the download stand-in on 127.0.0.1, PCAGENT_URL pointing at it.
root=$(cd "$(dirname "$0")/.." && pwd) t=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$t"' EXIT
dotnet build "$root/src/pcagent-setup.cs" -o "$t/bin" >"$t/build" || { cat "$t/build"; exit 1; }
export PATH="$root/stubs:$PATH" app=$t/bin/pcagent-setup port=$((20000 + $$ % 20000))
for v in 1 2; do
  mkdir "$t/s$v" && (cd "$t/s$v" && exec download-server $((port + v)) v$v) >/dev/null 2>&1 &
  until (: >/dev/tcp/127.0.0.1/$((port + v))) 2>/dev/null; do sleep 0.2; done
done
url() { export PCAGENT_URL=http://127.0.0.1:$((port + $1))/${2:-PCAgent.zip}; }
mkdir "$t/run" && cd "$t/run" && bin='C:\ProgramData\PCManager/bin'
key() { # the key, a second after the prompt
  for i in {1..300}; do grep -q Premi "$t/interactive" && break; sleep 0.2; done; sleep 1; touch "$t/key"; printf '\n'; }
url 1; key | timeout 60 script -qec "$app; touch $t/ended" /dev/null >"$t/interactive"
sed -i 's/\r$//; s/\x1b\[?1h\x1b=//g' "$t/interactive"; first=$(cat "$bin"/PCAgent*.exe)
install /bin/sleep "$bin/PCAgent.exe" && ln -s "$PWD/$bin/PCAgent.exe" "$t/PCAgent" # the agent, 3 s to stop
"$t/PCAgent" 3 & url 2; $app /SILENT >"$t/silent"; second=$(cat "$bin"/PCAgent*.exe)
url 1 none.zip; mkdir "$t/fake" && printf '#!/bin/sh\necho "Microsoft.WindowsDesktop.App 10.0.1 [x]"\n' >"$t/fake/dotnet"
chmod +x "$t/fake/dotnet"; PATH="$t/fake:$PATH" $app /silent >"$t/failing"; rc=$?
passed=0 failed=0
check() { if eval "$2"; then ((passed++)); else ((failed++)); echo "FAIL: $1"; fi; }
has() { local f=$1 l; shift; for l; do grep -qxF -- "$l" "$t/$f" || return 1; done; }
check "runtime missing: winget" 'has silent "winget install --id Microsoft.DotNet.DesktopRuntime.10 -e --silent --accept-source-agreements --accept-package-agreements"'
check "runtime listed: no winget" 'has failing "→ Scarico l'"'"'agente…" && ! grep -q ^winget "$t/failing"'
check "unpack after sc stop and the agent's exit, then overwrite" '[ "$first" = "v1
v1" ] && [ "$second" = "v2
v2" ] && has silent "sc stop PCAgent"'
check "icacls" 'has silent "icacls C:\ProgramData\PCManager /grant *S-1-5-32-545:(OI)(CI)M /T /C /Q" \
  "icacls $bin /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F *S-1-5-32-545:(OI)(CI)RX /C /Q" \
  "icacls $bin/* /reset /T /C /Q"'
check "pcmanager:// protocol" 'has silent "reg add HKLM\SOFTWARE\Classes\pcmanager /ve /d URL:PC Manager /f" \
  "reg add HKLM\SOFTWARE\Classes\pcmanager /v URL Protocol /d  /f" \
  "reg add HKLM\SOFTWARE\Classes\pcmanager\shell\open\command /ve /d \"$bin/PCAgentConnect.exe\" \"%1\" /f"'
check "service" 'has silent "sc delete PCAgent" "sc start PCAgent" \
  "sc create PCAgent binPath= $bin/PCAgent.exe start= auto obj= LocalSystem DisplayName= PC Manager Agent" \
  "sc failure PCAgent reset= 86400 actions= restart/5000/restart/5000/restart/5000"'
ps="powershell -NoProfile -Command \$s=(New-Object -ComObject WScript.Shell).CreateShortcut('C:\ProgramData\Microsoft\Windows\Start Menu\Programs\PC Manager.lnk');\$s.TargetPath='$bin/PCAgentConnect.exe';\$s.Save()"
check "shortcut" 'has silent "$ps"'
check "/silent ends on the success line" '[ "$(tail -n1 "$t/silent")" = "✅ Installazione completata!" ]'
check "interactive: opens the app, ends on a key" '[ "$t/ended" -nt "$t/key" ] && has interactive "✅ Installazione completata!" \
  "xdg-open $bin/PCAgentConnect.exe" "Premi un tasto per chiudere…"'
check "failed download stops the install, exits non-zero" 'grep -q "^❌ Errore: .*404" "$t/failing" && ! grep -q ^sc "$t/failing" && ((rc))'
echo "$passed passed, $failed failed"
((failed == 0))
