REM Registers the Windows service named by the first argument (automatic start) and starts it.
REM The service runs "DC Agent for ECSP Service.exe" from this folder with the program name
REM (second argument) and the optional queue IP (third argument). The settings window passes the
REM program name as \"Name.exe\" (backslash-quote), the escaped form that binPath needs as is.
sc create %1 binPath= "\"%~dp0DC Agent for ECSP Service.exe\" %2 %3" start= auto
sc start %1
