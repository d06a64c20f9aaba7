REM Stand-in for the product's driver installer: the setup copies it to runtime\Auto-Install-Missing-Drivers.bat.
