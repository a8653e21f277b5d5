# Stand-in for Exchange Server's management snap-in (Microsoft.Exchange.Management.PowerShell.E2010).
# There is no Exchange server here: its mailboxes and their audit logs come from the JSON file named
# by the environment variable EXCHANGE_DATA, an array of mailboxes (Name, ServerName, ExchangeGuid,
# any other properties, and an AuditLog array of entries with Operation and LastAccessed).

# Reads the data file; stops with a terminating error when it can't be read, as when the server
# can't be reached.
function Read-ExchangeData
{
    try
    {
        Get-Content -LiteralPath $env:EXCHANGE_DATA -Raw -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop
    }
    catch
    {
        throw "Exchange data can't be read from EXCHANGE_DATA ('$env:EXCHANGE_DATA'): $_"
    }
}

# Returns every mailbox, without its audit log.
function Get-Mailbox
{
    param([string]$ResultSize)
    Read-ExchangeData | Select-Object -Property * -ExcludeProperty AuditLog
}

# Returns the audit log entries of the mailbox named Identity accessed at or after StartDate.
function Search-MailboxAuditLog
{
    param([string]$Identity, [datetime]$StartDate, [switch]$ShowDetails)
    foreach ($Mailbox in (Read-ExchangeData | Where-Object { $_.Name -eq $Identity }))
    {
        foreach ($Entry in $Mailbox.AuditLog)
        {
            $Entry.LastAccessed = [datetime]$Entry.LastAccessed
            if ($Entry.LastAccessed -ge $StartDate)
            {
                $Entry
            }
        }
    }
}
