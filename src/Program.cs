/*
 * Runs an embedded PowerShell script in process that loads the Exchange 2010 management snap-in,
 * searches the mailbox audit log of each mailbox whose ServerName matches this computer for the
 * last six hours, and writes one UTF-16 text report per audit entry of a handled operation. Main
 * derives the report directory from the windir environment variable and passes it to the script as
 * a parameter. An exception from running the script is written to Error.txt, and afterwards an
 * empty marker file is created inside the report directory. That order matters, because the script
 * is what creates the directory the marker goes into.
 */
using System;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Security;
using System.IO;
namespace Exch2013
{
    /// <summary>
    /// Holds only the entry point and keeps no fields; what carries over between runs is on disk.
    /// If a folder C:\a already exists when the script starts, each searched mailbox also gets its
    /// property list in C:\a\&lt;name&gt;.txt, mailboxes with audit results get a count in
    /// &lt;name&gt;.dat, and each entry writes a short summary to &lt;user&gt;.opr named after the
    /// acting user. Names pass through Split on Path.GetInvalidFileNameChars and then Join with
    /// '_', so Sales/East becomes Sales_East. These side files are replaced, not appended to, on
    /// each write.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// The arguments are not read; every input comes from the environment or from fixed text.
        /// In the script, Get-PSSnapin is checked before Add-PSSnapin so the snap-in is not added
        /// twice in one session. If loading throws, $ipT is set to "Error" and the mailbox loop is
        /// skipped, though the report directory is still created, so the marker step still succeeds
        /// with no reports written. At the end of each mailbox SearchResults is cleared and
        /// removed, so a mailbox whose search throws sees null there and does not reprocess the
        /// previous mailbox's entries.
        /// </summary>
        static void Main(string[] args)
        {
            // initialize Windows Powershell runspace
            using (PowerShell Shell = PowerShell.Create())
            {
                //Script Block

                string script =

 @"PARAM
                (
	                [PARAMETER(Mandatory=$TRUE)]
	                $LogPathName,
                    [PARAMETER(Mandatory=$TRUE)]
	                $ColType
                )

                PROCESS
                {
                    
                    $ipT = ""Success""  
                     if (!(Get-PSSnapin | where {$_.Name -eq ""Microsoft.Exchange.Management.PowerShell.E2010""}))
                        {
	                            try
	                            {
		                            Add-PSSnapin Microsoft.Exchange.Management.PowerShell.E2010 -ErrorAction STOP
	                            }
	                            catch
	                            {
		                           $ipT = ""Error""
	                            }
                         }
                    $DirectoryExists = (Test-Path $LogPathName)

	                if (!$DirectoryExists)
	                {
		                ni $LogPathName -type directory | out-null
	                }
     
    

                    $ExchServers = $ENV:COMPUTERNAME 
                    $server = """"
                    if( ($ipT -ne ""Error""))
                    { 
         

	                    $AllMailboxes = Get-Mailbox -ResultSize Unlimited | Where { $_.ServerName -eq ""$ExchServers"" }
                        $FolExist = (Test-Path C:\a)
       
                        foreach ($Mailbox in $AllMailboxes) 
                        {  
                           try
                           {    
                                $User = $Mailbox.Name
	                            $SearchDate =  (Get-Date).AddHours(-6)
                                $SearchDateText = $SearchDate.ToString('yyyy-MM-dd HH:mm:ss')
                                $SearchDate =  Get-Date ""$SearchDateText""
                                if($FolExist -eq $True)
                                {
                                    $usr = [string]::Join('_', ([string]$Mailbox.Name).Split([System.IO.Path]::GetInvalidFileNameChars()))
                                    $Mailbox | fl * | out-file -LiteralPath c:\a\$usr.txt
                                }

                                 
                                $SearchResults = Search-MailboxAuditLog -Identity ""$User"" -StartDate (Get-Date).AddHours(-6) -ShowDetails
                            }
                            catch
                            {
                                 
                                [system.exception]
                                    $ipT = ""Error""
                            }
    

                            

	                       if($SearchResults.Count -gt 0 -or $SearchResults -ne $null)
	                       {
                              
                                if($FolExist -eq $True)
                                {
                                    $Msg = ""Result Found : ""
                                    $Msg =  $Msg + $SearchResults.Count.ToString()
                                    $usr = [string]::Join('_', ([string]$Mailbox.Name).Split([System.IO.Path]::GetInvalidFileNameChars()))
                                    $Msg | out-file -LiteralPath c:\a\$usr.dat
                                }

		                        $DirectoryExists = (Test-Path $LogPathName)

		                        if (!$DirectoryExists)
		                        {
			                        ni $LogPathName -type directory | out-null
		                        }
        
		                        foreach ($Result in $SearchResults)
		                        {
                                    $FQDN = $Mailbox.ServerName
                                    $MailboxGuid = $Mailbox.ExchangeGuid
                                    $newid = [guid]::NewGuid().ToString()
			                        $AuditLogFileName = $Result.LastAccessed.ToFileTime().ToString()
                                    $LastAccessed = $Result.LastAccessed.ToString('yyyy-MM-dd HH:mm:ss')
                                    $orgPath = $AuditLogFileName
                                    $AuditLogFileName = $AuditLogFileName + ""(_LEP_SEP_)"" +  $MailboxGuid.ToString()    
                                    $CheckFile = ""$LogPathName\$AuditLogFileName.txt""     
                                    $FileExists = (Test-Path $CheckFile)
                                    if($FileExists -eq $True)
                                    {
                                        $AuditLogFileName = $orgPath + ""_(_LEP_SEP_)_"" +  $newid  
                                        $CheckFile = ""$LogPathName\$AuditLogFileName.txt""  
                                    }

                                    if($FolExist)
                                    {
                                        $Msg = ""Event Time : "" + $LastAccessed + ""`r`nOperation : "" + $Result.Operation
                                        $Msg =  $Msg + ""`r`nResult Found : "" + $SearchResults.Count.ToString()
                                        $usr = [string]::Join('_', ([string]$Result.LogonUserDisplayName).Split([System.IO.Path]::GetInvalidFileNameChars()))
                                        $Msg | out-file -LiteralPath c:\a\$usr.opr
                                    }
			
			
                                    $ipT = [string]$Result.ClientIPAddress  
                   
                                    if ([string]($ipT -as [ipaddress]).AddressFamily -eq ""InterNetworkV6"")
                                    {
                                        try
                                        {
                                            $hst = [System.Net.Dns]::GetHostEntry($ipT)
                                            $Ips = [System.Net.Dns]::GetHostAddresses($hst.HostName.ToString())
                                            foreach ($IPA in $Ips)
                                            {
                                                if ($IPA.AddressFamily.ToString() -eq ""InterNetwork"")
                                                {
                                                    $ipT = $IPA.ToString()
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            [system.exception]
                                                $ipT = $Result.ClientIPAddress.ToString()
                                        }
                                    }
                    

			                        if (($Result.Operation -eq 'Copy'))
			                        {
                                        $subject = $Result.ItemSubject
                                        if($subject -eq """" -or  $subject -eq $null)
                                        {
                                            $subject = $Result.SourceItemSubjectsList
                                        }

                                        if(($Result.SourceFolderPathNamesList -ne """") -and ($subject -ne $null))
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Copy"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nSubject(s) Copied : "" + $subject + ""`r`nFolder(s) Copied : "" + $Result.SourceFolderPathNamesList + ""`r`nIn Folder : "" + $Result.DestFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN +  ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                                        if(($Result.SourceFolderPathNamesList -ne """") -and ($subject -eq $null))
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Copy"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nFolder(s) Copied : "" + $Result.SourceFolderPathNamesList + ""`r`nIn Folder : "" + $Result.DestFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess +  ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                                        if( $Result.SourceFolderPathNamesList -eq """")
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Copy"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nSubject(s) Copied : "" + $subject + ""`r`nIn Folder : "" + $Result.DestFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess +  ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                        
                                        $Message | out-file $LogPathName\$AuditLogFileName.txt -encoding unicode
			                        }
			                        elseif (($Result.Operation -eq 'Create'))
			                        {
                                        $subject = $Result.ItemSubject
                                        if($subject -eq """" -or  $subject -eq $null)
                                        {
                                            $subject = $Result.SourceItemSubjectsList
                                        }

                                        $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Create"" + ""`r`nSubject : "" + $subject + ""`r`nIn Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        $Message | out-file $LogPathName\$AuditLogFileName.txt -encoding unicode
			                        }
			                        elseif (($Result.Operation -eq 'FolderBind'))
			                        {
                                         $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : FolderBind"" + ""`r`nFolder Name : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess +  ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                         $Message | out-file $LogPathName\$AuditLogFileName.txt -encoding unicode
			                        }

			                        elseif (($Result.Operation -eq 'HardDelete') )
			                        {
                                        $subject = $Result.ItemSubject
                                        if($Result.ItemSubject -eq $null)
                                        {
                                            $subject = $Result.SourceItemSubjectsList
                                        }
                
                                        if(($subject -eq $null) -and ($Result.SourceFolderPathNamesList -ne """"))
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : HardDelete"" + ""`r`nFolder(s) Deleted : "" + $Result.SourceFolderPathNamesList + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                                        if(($subject -ne $null) -and ($Result.SourceFolderPathNamesList -ne """"))
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : HardDelete"" + ""`r`nSubject(s) Deleted : "" + $subject + ""`r`nFolder(s) Deleted : "" + $Result.SourceFolderPathNamesList + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                                        if($Result.SourceFolderPathNamesList -eq """")
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : HardDelete"" + ""`r`nSubject(s) Deleted: "" + $subject + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess +  ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                                        $Message | out-file $LogPathName\$AuditLogFileName.txt -encoding unicode
			                        }

			                        elseif (($Result.Operation -eq 'MessageBind') )
			                        {
                                        $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : MessageBind"" + ""`r`nSubject : "" + $Result.ItemSubject + ""`r`nIn Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess +  ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        $Message | out-file $LogPathName\$AuditLogFileName.txt -encoding unicode
			                        }
                                    elseif (($Result.Operation -eq 'SoftDelete'))
			                        {
                                        $subject = $Result.ItemSubject
                                        if($subject -eq """" -or $Result.ItemSubject -eq $null)
                                        {
                                            $subject = $Result.SourceItemSubjectsList
                                        }
                
                                        if(($subject -eq $null) -and ($Result.SourceFolderPathNamesList -ne """"))
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : SoftDelete"" +  ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nFolder(s) Deleted : "" + $Result.SourceFolderPathNamesList  + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                                        if(($subject -ne $null) -and ($Result.SourceFolderPathNamesList -ne """"))
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : SoftDelete"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nSubject(s) Deleted : "" + $subject + ""`r`nFolder(s) Deleted : "" + $Result.SourceFolderPathNamesList  + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                                        if($Result.SourceFolderPathNamesList -eq """")
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : SoftDelete"" + ""`r`nSubject(s) Deleted : "" + $subject + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess +  ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                            
                                        $Message | out-file $LogPathName\$AuditLogFileName.txt -encoding unicode
			                        }
			                        elseif (($Result.Operation -eq 'Move'))
			                        {
                                        $subject = $Result.ItemSubject
                                        if(($subject -eq """") -or $Result.ItemSubject -eq $null)
                                        {
                                            $subject = $Result.SourceItemSubjectsList
                                        }
                                        if(($subject -eq $null) -and ($Result.SourceFolderPathNamesList -ne """"))
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Move"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nFolder(s) Moved : "" + $Result.SourceFolderPathNamesList + ""`r`nTo folder : "" + $Result.DestFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                                        if(($subject -ne $null) -and ($Result.SourceFolderPathNamesList -ne """"))
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Move"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nSubject(s) Moved : "" + $subject + ""`r`nFolder(s) Moved : "" + $Result.SourceFolderPathNamesList + ""`r`nTo folder : "" + $Result.DestFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess +  ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                                        if($Result.SourceFolderPathNamesList -eq """")
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Move"" + ""`r`nSubject(s) Moved : "" + $subject + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nTo folder : "" + $Result.DestFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                                        $Message | out-file $LogPathName\$AuditLogFileName.txt -encoding unicode
			                        }	

			                        elseif (($Result.Operation -eq 'MoveToDeletedItems'))
			                        {
                                        $subject = $Result.ItemSubject
                
                                        if($Result.ItemSubject -eq $null)
                                        {
                                            $subject = $Result.SourceItemSubjectsList
                                        }
                                        if(($Result.SourceFolderPathNamesList -ne """") -and ($subject -eq $null))
                                        {
                                            $SourceFolderPathName = $Result.SourceFolderPathNamesList
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : MoveToDeletedItems"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nFolder(s) Moved : "" + $SourceFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess +  ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                                        if(($Result.SourceFolderPathNamesList -ne """") -and ($subject -ne $null))
                                        {
                                            $SourceFolderPathName = $Result.SourceFolderPathNamesList
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : MoveToDeletedItems"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nSubject(s) Moved : "" + $subject + ""`r`nFolder(s) Deleted : "" + $SourceFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess +  ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                                        if($Result.SourceFolderPathNamesList -eq """")
                                        {
                                            $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : MoveToDeletedItems"" + ""`r`nSubject(s) Moved : "" + $subject + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN +  ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        }
                        
                                        $Message | out-file $LogPathName\$AuditLogFileName.txt -encoding unicode
			                        }
			                        elseif (($Result.Operation -eq 'SendAs') )
			                        {
                                        $subject = $Result.ItemSubject
                                        if($Result.ItemSubject -eq $null)
                                        {
                                            $subject = $Result.SourceItemSubjectsList
                                        }
                                        $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : SendAs"" + ""`r`nSubject of e-mail : "" + $subject + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN +  ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                        
                                        $Message | out-file $LogPathName\$AuditLogFileName.txt -encoding unicode
			                        }

			                        elseif (($Result.Operation -eq 'SendOnBehalf') )
			                        {
                                        $subject = $Result.ItemSubject
                                        if($Result.ItemSubject -eq $null)
                                        {
                                            $subject = $Result.SourceItemSubjectsList
                                        }
                                        $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : SendOnBehalf"" + ""`r`nSubject of e-mail : "" + $subject + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN +  ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        $Message | out-file $LogPathName\$AuditLogFileName.txt -encoding unicode
			                        }
			                        elseif(($Result.Operation -eq 'Update'))
			                        {
                                        $subject = $Result.ItemSubject
                                        if($Result.ItemSubject -eq $null)
                                        {
                                            $subject = $Result.SourceItemSubjectsList
                                        }
                                        $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Update"" + ""`r`nSubject : "" + $subject + ""`r`nIn Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN +  ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                                        $Message | out-file $LogPathName\$AuditLogFileName.txt -encoding unicode
			                        }



		                        }
	                        }

                            Clear-Variable  -Name SearchResults
                            Clear-Variable  -Name Mailbox
                            Remove-Variable -Name SearchResults
                        }
                    }
                }";



                // windir normally holds the Windows directory, for example C:\Windows, which after
                // the next lines gives C:\Windows\LA_Exch_NON_OWN_AG\NonownerLogs as the report
                // directory, so creating it needs rights to write under the Windows directory. If
                // windir is unset, GetEnvironmentVariable returns null and C# concatenation treats
                // null as empty, so the report path becomes \LA_Exch_NON_OWN_AG\NonownerLogs,
                // rooted at the current drive, instead of raising an error here.
                string logPathName = Environment.GetEnvironmentVariable("windir");
                // Strings are immutable, so this copy keeps the bare Windows directory, for
                // example C:\Windows, while logPathName is extended on the next line; changing one
                // variable afterwards leaves the other as it is.
                string lid = logPathName;
                // The separators are written for Windows and the value goes to the script
                // unchanged, where it prefixes every report path. Each report is named from the
                // entry's LastAccessed converted by ToFileTime, a decimal count of 100-nanosecond
                // intervals, then "(_LEP_SEP_)" and the mailbox ExchangeGuid, plus .txt. If that
                // file already exists, the name becomes the tick count, "_(_LEP_SEP_)_" and a
                // freshly generated GUID, so an entry seen again by a later run whose six-hour
                // window overlaps is written to a second file instead of replacing the first.
                logPathName += "\\LA_Exch_NON_OWN_AG\\NonownerLogs";
                lid += "\\LP_LA\\Crd.dat";
                // Copied after logPathName has its suffix, so the marker lands directly inside the
                // report directory, for example
                // C:\Windows\LA_Exch_NON_OWN_AG\NonownerLogs\Col.dat, next to the report files.
                // Report names start with a tick count and end in .txt, so the marker name cannot
                // match one of them.
                string markerPath = logPathName;
                markerPath += "\\Col.dat";
                // Only the PowerShell calls are guarded. Failures the script catches itself, such
                // as a snap-in that will not load or an audit search that throws, never reach this
                // block, and errors that cmdlets report without terminating go to
                // Shell.Streams.Error instead of being thrown, so the absence of Error.txt does
                // not show that every mailbox was searched. Exceptions that do escape Invoke, such
                // as a parameter binding failure or a terminating script error, land in the catch,
                // and execution then continues to the marker step either way.
                try
                {
                    // AddScript makes the script text the pipeline's command, and AddParameter
                    // binds to the most recently added command, so both parameter calls must come
                    // after this one. Inside the script each audit entry is dispatched on
                    // Operation: Copy, Create, FolderBind, HardDelete, MessageBind, SoftDelete,
                    // Move, MoveToDeletedItems, SendAs, SendOnBehalf and Update each build a
                    // CRLF-separated block of "Label : value" lines, and any other operation
                    // writes no report. For operations showing a subject, other than MessageBind,
                    // a null ItemSubject falls back to SourceItemSubjectsList; Copy, Create,
                    // SoftDelete and Move also fall back when it is empty.
                    Shell.AddScript(script);
                    // The script creates this directory with New-Item when Test-Path finds it
                    // missing, once at the start and again before each mailbox's entries are
                    // written, so a directory removed during a run is recreated; New-Item also
                    // creates missing parent folders. For Copy, HardDelete, SoftDelete, Move and
                    // MoveToDeletedItems three checks pick the report layout: a
                    // SourceFolderPathNamesList equal to "" gives the subject form, otherwise a
                    // null subject drops the subject line and a non-null one lists both. A null
                    // folder list is not equal to "" in PowerShell, so it takes the folder
                    // branches.
                    Shell.AddParameter("LogPathName", logPathName);
                    // ColType is declared mandatory, so some value must be bound for the script to
                    // start, and "a" meets that. Every report is written with Out-File -Encoding
                    // unicode, which in Windows PowerShell produces UTF-16 little-endian text with
                    // a byte order mark, so readers of the report directory must decode UTF-16.
                    // Out-File replaces an existing file of the same name rather than appending,
                    // and the naming step's Test-Path check is what keeps one report from
                    // replacing another.
                    Shell.AddParameter("ColType", "a");
                    // Invoke blocks until the script finishes, and the objects it returns are
                    // ignored. The script lists mailboxes with Get-Mailbox -ResultSize Unlimited,
                    // keeps those whose ServerName equals the COMPUTERNAME variable, then calls
                    // Search-MailboxAuditLog with -ShowDetails from six hours before now. For an
                    // entry whose ClientIPAddress parses as IPv6, it looks up the host name by
                    // reverse DNS, resolves that name again and keeps the last IPv4 address
                    // returned; if none comes back the IPv6 text stays, and any DNS failure
                    // restores the original value.
                    Shell.Invoke();
                }
                catch (Exception e)
                {
                    // ToString on an exception gives its type, message, any inner exceptions and
                    // the stack trace. For errors raised while the script runs, the message
                    // carries the PowerShell error text, so this string is the main record of why
                    // the script could not complete.
                    string error = e.ToString();

                    // The relative name resolves against the process's current working directory,
                    // which need not be the folder the executable lives in. The
                    // StreamWriter(string) constructor overwrites an existing file and writes
                    // UTF-8, so only the most recent failure is kept, and a run with no exception
                    // leaves an older Error.txt in place. If this constructor itself throws, for
                    // example when the working directory is read-only, the exception leaves Main
                    // before the marker is created.
                    using (StreamWriter outfile = new StreamWriter("Error.txt"))
                    {
                        // Close flushes the buffered text to disk and releases the file; the using
                        // block then disposes the already closed writer, which has no further
                        // effect. Nothing is written to the console, so this file is the only sign
                        // of the failure.
                        outfile.Write(error);
                        outfile.Close();
                    }
                }

                // The marker is created after Invoke whether the script succeeded, reported errors
                // or threw into the catch. Its presence means only that the run ended. File.Create
                // leaves it empty and truncates any marker left by an earlier run. It lives inside
                // the log directory, so if the script never got far enough to create that
                // directory, this call throws DirectoryNotFoundException and nothing else catches
                // it. The path is written with '\' as on Windows; other systems get their own
                // separator here, so the marker is not one file named with backslashes.
                File.Create(markerPath.Replace('\\', Path.DirectorySeparatorChar));
            }


        }
    }
}
