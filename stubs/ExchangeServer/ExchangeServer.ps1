# Stand-in for a Microsoft Exchange server's remote PowerShell session; it is not Exchange.
# Defines, as functions, the Exchange cmdlets that ExchangeSensorPS sends. They answer from the data of
# exchange-data.ps1 beside this file, or of the file of the same shape that $env:EXCHANGE_DATA names.

if ($env:EXCHANGE_DATA) { . $env:EXCHANGE_DATA } else { . "$PSScriptRoot/exchange-data.ps1" }

# the objects of a server given by Name or Fqdn
function Select-OnServer($Objects, [string]$Server)
{
    $names = @(Get-ExchangeServer $Server | ForEach-Object { $_.Name })
    $Objects | Where-Object { $names -contains $_.Server }
}

function Select-Database($Databases, [string]$Identity, [string]$Server)
{
    if ($Server) { Select-OnServer $Databases $Server } else { $Databases | Where-Object { $_.Name -eq $Identity -or $_.Guid -eq $Identity } }
}

function Get-ExchangeServer([string]$Identity)
{
    $Servers | Where-Object { -not $Identity -or $_.Name -eq $Identity -or $_.Fqdn -eq $Identity }
}

function Get-MailboxStatistics([string]$Identity, [string]$Server)
{
    if ($Server) { Select-OnServer $Mailboxes $Server } else { $Mailboxes | Where-Object { $_.MapiIdentity -eq $Identity } }
}

function Get-MailboxDatabase([string]$Identity, [string]$Server, [switch]$Status)
{
    Select-Database $MailboxDatabases $Identity $Server
}

function Get-PublicFolderDatabase([string]$Identity, [string]$Server, [switch]$Status)
{
    Select-Database $PublicFolderDatabases $Identity $Server
}

function Get-PublicFolder([switch]$Recurse)
{
    $PublicFolders | Where-Object { $Recurse -or $_.Identity -eq '\' }
}

# identity: EntryID
function Get-PublicFolderStatistics([string]$Identity)
{
    $PublicFolders | Where-Object { $_.EntryID -eq $Identity }
}

# identity: database\server
function Get-MailboxDatabaseCopyStatus([string]$Identity)
{
    $database, $server = $Identity -split '\\', 2
    Select-OnServer ($DatabaseCopyStatuses | Where-Object { $_.DatabaseName -eq $database }) $server
}

function Get-Queue
{
    $Queues | Where-Object { $_ }
}

function Mount-Database([string]$Identity)
{
    @($MailboxDatabases) + @($PublicFolderDatabases) | Where-Object { $_.Name -eq $Identity } | ForEach-Object { $_.Mounted = $true }
}
