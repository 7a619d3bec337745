# Default data of the Exchange server stand-in (ExchangeServer.ps1): one Exchange 2016 organisation
# with the servers EX01 and EX02 and a DAG holding DB01. Objects are shaped as a remote session's.

$Servers = @(
    [pscustomobject]@{ Name = 'EX01'; Fqdn = 'ex01.contoso.test'; AdminDisplayVersion = 'Version 15.1 (Build 2507.6)'; IsE14OrLater = $true; IsE15OrLater = $true; IsHubTransportServer = $true; IsEdgeServer = $false; IsClientAccessServer = $true }
    [pscustomobject]@{ Name = 'EX02'; Fqdn = 'ex02.contoso.test'; AdminDisplayVersion = 'Version 15.1 (Build 2507.6)'; IsE14OrLater = $true; IsE15OrLater = $true; IsHubTransportServer = $false; IsEdgeServer = $false; IsClientAccessServer = $false }
)

$Mailboxes = @(
    [pscustomobject]@{ DisplayName = 'Alice Adams'; MapiIdentity = '5f1d7c2a-0e4b-4c83-9a61-2b7f0c3d9e11'; Server = 'EX01'; ItemCount = 1520; TotalItemSize = '1.5 MB (1,572,864 bytes)'; LastLogonTime = [datetime]::Now.AddHours(-2) }
    [pscustomobject]@{ DisplayName = 'Bob Brown'; MapiIdentity = '8a3e6b90-47d2-4f1e-b5c8-6d09e2f1a374'; Server = 'EX01'; ItemCount = 87; TotalItemSize = '640 KB (655,360 bytes)'; LastLogonTime = [datetime]::Now.AddHours(-30) }
    [pscustomobject]@{ DisplayName = 'Carol Clark'; MapiIdentity = 'c47b2e15-9d3a-4a6f-8e20-f5b1d6c8a902'; Server = 'EX02'; ItemCount = 12; TotalItemSize = '48 KB (49,152 bytes)'; LastLogonTime = [datetime]::Now.AddHours(-1) }
)

$MailboxDatabases = @(
    [pscustomobject]@{ Name = 'DB01'; Guid = '0d6a3f52-1b7e-4e9c-a8d4-93c2f5e0b716'; Server = 'EX01'; DatabaseSize = '2.5 GB (2,684,354,560 bytes)'; IsValid = $true; Mounted = $true; ReplicationType = 'Remote'
        ActivationPreference = [psobject][System.Collections.ArrayList]@('[EX01, 1]', '[EX02, 2]')
        LastFullBackup = [datetime]::Now.AddHours(-20); LastIncrementalBackup = [datetime]::Now.AddHours(-4); LastDifferentialBackup = [datetime]::Now.AddHours(-12); LastCopyBackup = [datetime]::Now.AddHours(-48); BackupInProgress = $false }
    [pscustomobject]@{ Name = 'DB02'; Guid = '7e2c9b41-5a08-4d3f-b61e-0f8a4c2d7e53'; Server = 'EX01'; DatabaseSize = '512 MB (536,870,912 bytes)'; IsValid = $true; Mounted = $false; ReplicationType = 'None'
        ActivationPreference = [psobject][System.Collections.ArrayList]@('[EX01, 1]')
        LastFullBackup = $null; LastIncrementalBackup = $null; LastDifferentialBackup = $null; LastCopyBackup = $null; BackupInProgress = $true }
)

$PublicFolderDatabases = @(
    [pscustomobject]@{ Name = 'PFDB01'; Guid = 'a91f4d07-3c6e-4b25-9f80-d2e7b5c1a638'; Server = 'EX01'; DatabaseSize = '300 MB (314,572,800 bytes)'; IsValid = $true; Mounted = $true; ReplicationType = 'None'
        ActivationPreference = [psobject][System.Collections.ArrayList]@('[EX01, 1]')
        LastFullBackup = [datetime]::Now.AddHours(-26); LastIncrementalBackup = [datetime]::Now.AddHours(-6); LastDifferentialBackup = [datetime]::Now.AddHours(-14); LastCopyBackup = [datetime]::Now.AddHours(-50); BackupInProgress = $false }
)

$PublicFolders = @(
    [pscustomobject]@{ Name = 'IPM_SUBTREE'; Identity = '\'; EntryID = '000000001A447390AA6611CD9BC800AA002FC45A03000000000001'; ItemCount = 0; TotalItemSize = '0 B (0 bytes)'; LastModificationTime = [datetime]::Now.AddHours(-100) }
    [pscustomobject]@{ Name = 'Sales'; Identity = '\Sales'; EntryID = '000000001A447390AA6611CD9BC800AA002FC45A03000000000002'; ItemCount = 245; TotalItemSize = '3 MB (3,145,728 bytes)'; LastModificationTime = [datetime]::Now.AddHours(-3) }
    [pscustomobject]@{ Name = 'EMEA'; Identity = '\Sales\EMEA'; EntryID = '000000001A447390AA6611CD9BC800AA002FC45A03000000000003'; ItemCount = 31; TotalItemSize = '200 KB (204,800 bytes)'; LastModificationTime = [datetime]::Now.AddHours(-8) }
)

$DatabaseCopyStatuses = @(
    [pscustomobject]@{ Name = 'DB01\EX01'; DatabaseName = 'DB01'; Server = 'EX01'; ActiveCopy = $true; ActivationSuspended = $false; CopyQueueLength = 0; LogCopyQueueIncreasing = $false; LogReplayQueueIncreasing = $false; ReplayQueueLength = 0; SinglePageRestore = 0; ContentIndexState = 'Healthy'; Status = 'Mounted'; ActivationPreference = 1 }
    [pscustomobject]@{ Name = 'DB01\EX02'; DatabaseName = 'DB01'; Server = 'EX02'; ActiveCopy = $false; ActivationSuspended = $false; CopyQueueLength = 7; LogCopyQueueIncreasing = $true; LogReplayQueueIncreasing = $false; ReplayQueueLength = 3; SinglePageRestore = 0; ContentIndexState = 'Crawling'; Status = 'Healthy'; ActivationPreference = 2 }
)

$Queues = @(
    [pscustomobject]@{ Identity = 'EX01\Submission'; MessageCount = 3; Status = 'Ready' }
    [pscustomobject]@{ Identity = 'EX01\3'; MessageCount = 5; Status = 'Retry' }
    [pscustomobject]@{ Identity = 'EX01\4'; MessageCount = 1; Status = 'Ready' }
    [pscustomobject]@{ Identity = 'EX01\Poison'; MessageCount = 2; Status = 'Ready' }
    [pscustomobject]@{ Identity = 'EX01\Unreachable'; MessageCount = 4; Status = 'Retry' }
)
