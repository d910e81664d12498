# Runs each BIOS/EC updater that pinstall.ps1 passes as an argument, in order, waiting for each to end.
foreach ($updater in $args)
{
    Start-Process -FilePath $updater -Wait
}
