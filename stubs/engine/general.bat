@echo off
rem Stand-in method script of the engine package; the app reads only its start command.
set "BIN=%~dp0bin\"
set "LISTS=%~dp0lists\"
start "engine" /min "%BIN%winws.exe" --wf-tcp=80,443,%GameFilterTCP% --wf-udp=443,%GameFilterUDP% ^
--filter-tcp=80,443 --hostlist="%LISTS%list-general.txt" --hostlist-exclude="%LISTS%list-exclude-user.txt" --dpi-desync=split2 --new ^
--filter-udp=443 --ipset="%LISTS%ipset-all.txt" --ipset-exclude="%LISTS%ipset-exclude-user.txt" --dpi-desync=fake
