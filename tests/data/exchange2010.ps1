# Data for the Exchange server stand-in, given by EXCHANGE_DATA: an Exchange 2010 server EX10 whose DAG
# copy of DB10 is passive, though EX10 comes first in the database's activation preference.

$Servers = @(
    [pscustomobject]@{ Name = 'EX10'; Fqdn = 'ex10.contoso.test'; AdminDisplayVersion = 'Version 14.3 (Build 123.4)'; IsE14OrLater = $true; IsE15OrLater = $false; IsHubTransportServer = $true; IsEdgeServer = $false; IsClientAccessServer = $true }
)

$MailboxDatabases = @(
    [pscustomobject]@{ Name = 'DB10'; Guid = '3b8e1f60-2d4c-4a7b-9e15-c6f0a2d8b493'; Server = 'EX10'; ReplicationType = 'Remote'; ActivationPreference = [psobject][System.Collections.ArrayList]@('[EX10, 1]', '[EX11, 2]') }
)

$DatabaseCopyStatuses = @(
    [pscustomobject]@{ DatabaseName = 'DB10'; Server = 'EX10'; ActiveCopy = $false; ActivationSuspended = $true; CopyQueueLength = 12; LogCopyQueueIncreasing = $false; LogReplayQueueIncreasing = $true; ReplayQueueLength = 5; SinglePageRestore = 0; ContentIndexState = 'Failed'; Status = 'Healthy' }
)
