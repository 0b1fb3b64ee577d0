@echo off
rem Stand-in method script of the engine package; the app reads only its start command.
set "BIN=%~dp0bin\"
set "LISTS=%~dp0lists\"
start "engine" /min "%BIN%winws.exe" --wf-tcp=80,443,%GameFilter% --wf-udp=443,%GameFilter% ^
--filter-tcp=80,443 --hostlist="%LISTS%list-general.txt" --dpi-desync=fake,split --new ^
--filter-udp=443 --ipset="%LISTS%ipset-all.txt" --dpi-desync=fake --dpi-desync-repeats=6
