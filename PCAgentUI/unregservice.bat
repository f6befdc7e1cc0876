REM Stops and removes the Windows service named by the first argument.
sc stop %1
sc delete %1
