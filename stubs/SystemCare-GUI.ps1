# Stand-in for the product's GUI script: the setup copies it to runtime\SystemCare-GUI.ps1.
