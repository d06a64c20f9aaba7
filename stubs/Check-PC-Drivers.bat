REM Stand-in for the product's driver check: the setup copies it to runtime\Check-PC-Drivers.bat.
