# Stand-in for Windows PowerShell's snap-in cmdlets, which PowerShell 7 does not have. A snap-in
# is taken to be the script module of the same name on PSModulePath.

$script:Snapins = @()

# Imports the module NAME into the global scope and records it as added; fails when there is no
# such module, as on a server without the snap-in.
function Add-PSSnapin
{
    param([Parameter(Mandatory = $true, Position = 0)][string]$Name)
    Import-Module $Name -Global -ErrorAction Stop
    $script:Snapins += [pscustomobject]@{ Name = $Name }
}

# Returns the snap-ins added so far, each with Name.
function Get-PSSnapin
{
    $script:Snapins
}

# On Windows, C: is the drive that holds %windir% (C:\Windows), so C:\a is the folder a beside
# windir's folder.
if ($env:windir)
{
    New-PSDrive -Name C -PSProvider FileSystem -Root (Split-Path $env:windir) -Scope Global | Out-Null
}
