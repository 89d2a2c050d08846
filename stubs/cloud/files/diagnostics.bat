@echo off
rem Diagnostics script served by the cloud stand-in (stubs/cloud/cloud_standin.py) for the
rem shell stand-in stubs/host/cmd.exe: it writes this machine's network facts into the current
rem folder, which DiagnosticsRunner sets to the run's work folder.
set TEST_NAME=www.standin.test
set TEST_SERVER=127.0.0.2
echo %COMPUTERNAME% > hostname.txt
ip address show > ipaddresses.txt 2>&1
ip route show > routes.txt 2>&1
type /etc/resolv.conf > resolver.txt 2>&1
nslookup -timeout=2 -retry=1 %TEST_NAME% %TEST_SERVER% > nslookup.txt 2>&1
dig +time=2 +tries=1 @%TEST_SERVER% %TEST_NAME% > dig.txt 2>&1
echo Diagnostics of %COMPUTERNAME% written to %CD%
