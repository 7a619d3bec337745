/*
 * Runs one Exchange query over remote PowerShell and prints the outcome as monitoring XML. Main
 * registers the command-line items, parses and defaults them, opens a WSMan runspace, detects the
 * Exchange version and then dispatches on the Item value. Meta scans fill MetaResultOutput with
 * name/id items for discovery. Work scans turn PowerShell objects into numbered channel results in
 * ResultOutput. The methods share static state: the config singleton, the runspace, ErrorMessage,
 * both result objects, the detected version and the DAG copy flag. Every PowerShell command goes
 * through RunRequest, so ConnectToExchange must have opened the runspace before any Get... method
 * runs.
 */
using Paessler = Lordalix;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace ExchangeSensorPS
{
    /// <summary>
    /// Static-only program class: each process run handles one Item, so the static fields act as
    /// per-run state and are never reset between scans.
    /// </summary>
    public class ExchangeSensorProgram
    {
        // ChannelAssoc maps PS properties to PRTG-Channels.
        // Key:  Name of the PRTG channel.
        // Value: Name of the PS property.
        private static Dictionary<string, string> ChannelAssoc = new Dictionary<string, string>();

        // Global _logger, placeholder assignment (will be overwritten once the Config has been parsed)
        private static Paessler.Logging.Logger _logger = new Paessler.Logging.Logger(null);
        
        /// <summary>
        /// Receives the parse error from parseArguments and is overwritten by connection and
        /// request failures just before they rethrow. Main reads it to build the error text, and a
        /// non-empty value takes precedence over any collected data.
        /// </summary>
        public static string ErrorMessage;

        // global Exchange version used across the app
        public static Types.ExchangeProductVersion ExchangeVersion = Types.ExchangeProductVersion.Exchange2010;
        
        // global result object to avoid parameter passing in a few places
        public static Paessler.Xml.Prtg ResultOutput = new Paessler.Xml.Prtg("Ok");
        /// <summary>
        /// Filled only by the meta (discovery) scans; if it holds any item, Main prints it instead
        /// of ResultOutput.
        /// </summary>
        public static Paessler.Xml.PrtgMeta MetaResultOutput = new Paessler.Xml.PrtgMeta();
        /// <summary>
        /// Created once by ConnectToExchange and used by RunRequest for every pipeline; Disconnect
        /// closes it at the end of Main.
        /// </summary>
        public static Runspace Runspace;

        /// <summary>
        /// Temporary DAG status
        /// 
        /// This boolean variable is used to determine the DAG status depending on the
        /// value of the DAG and when modified should be revised accordingly.
        /// </summary>
        private static bool temporaryDAGActiveCopyStatus;


        /// <summary>
        /// Logs each runspace state transition, and the exception behind it when the state change
        /// carries a Reason, so failed opens show up in the debug log.
        /// </summary>
        private static void RunspaceStateChanged(object sender, EventArgs args)
        {
            // The cast is safe because the handler is subscribed only to Runspace.StateChanged,
            // whose arguments are RunspaceStateEventArgs.
            var stateargs = (RunspaceStateEventArgs)args;

            _logger.Debug(string.Format("  runspace state changed to: {0}", stateargs.RunspaceStateInfo.State));

            if (stateargs.RunspaceStateInfo.Reason != null)
            {
                _logger.Error($"    exception occured during state change", stateargs.RunspaceStateInfo.Reason);
            }
        }

        /// <summary>
        /// Returns 0 whenever output was produced through the normal path, including the "No
        /// results returned." error case, and 5 when any exception escapes. In both cases exactly
        /// one XML document is printed and the runspace is closed in finally.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                // Items must be registered before parsing, so parseArguments knows which names,
                // short forms and mandatory flags to accept.
                InitializeCommandlineParam();

                if (!Paessler.Config.Config.Instance.parseArguments(args, out ErrorMessage)) { throw new Exception(ErrorMessage); }

                // Defaults are applied after parsing so they fill only values the caller did not
                // supply. This step also replaces the password with the decoded Encrypted Password
                // when one is given.
                SetDefaultArguments();

                // create a logger instance (dependant on the Config.Instance["debugfile"])
                _logger = Utils.CreateLogger(Paessler.Config.Config.Instance);

                // Connection failures throw from here with ErrorMessage already set, so the catch
                // below reports a specific message.
                ConnectToExchange();
                _logger.Info("connection established");

                // Must run before the dispatch, because the DAG work scan and ParseStatis change
                // their behaviour based on ExchangeVersion.
                GetExchangeProductVersion();
                _logger.Info($"detected exchange version: {ExchangeVersion}");

                // Item is matched case-insensitively; an unrecognised value runs no scan and leads
                // to the "No results returned." branch below.
                switch ((Paessler.Config.Config.Instance["Item"] as string)?.ToLower())
                {
                    // -----------------------------------------------
                    // MetaScans
                    // -----------------------------------------------
                    case "metamailbox":
                        GetMailboxInformation(Types.MethodTypes.MetaMethod);
                        break;
                    case "metapublicfolder":
                        GetPublicFolderInformation(Types.MethodTypes.MetaMethod);
                        break;
                    case "metadatabases":
                        GetMailboxDBInformation(Types.MethodTypes.MetaMethod);
                        break;
                    case "metadatabasesdag":
                        GetDatabaseDAGInformation(Types.MethodTypes.MetaMethod);
                        break;
                    case "metaqueue":
                        GetMailQueueInformation(Types.MethodTypes.MetaMethod);
                        break;

                    // -----------------------------------------------
                    // normal sensor scans
                    // -----------------------------------------------
                    case "mailbox":
                        GetMailboxInformation(Types.MethodTypes.WorkMethod);
                        break;
                    case "publicfolder":
                        GetPublicFolderInformation(Types.MethodTypes.WorkMethod);
                        break;
                    case "mailboxdatabase":
                        GetMailboxDBInformation(Types.MethodTypes.WorkMethod);
                        break;
                    case "backup":
                        // The backup scan reads the same database object as mailboxdatabase but
                        // maps it through the Backup channel list instead of Database.
                        GetMailboxDBInformation(Types.MethodTypes.WorkMethod, isBackup: true);
                        break;
                    case "dag":
                        GetDatabaseDAGInformation(Types.MethodTypes.WorkMethod);
                        break;
                    case "queue":
                        GetMailQueueInformation(Types.MethodTypes.WorkMethod);
                        break;
                }

                _logger.Info("data collection finished");

                // Output precedence is error text, then discovery items, then channel results,
                // then a fallback error, so only one document is printed.
                if (!string.IsNullOrEmpty(ErrorMessage))
                {
                    _logger.Error(ErrorMessage);
                    ResultOutput.Error = true;
                    // Appended rather than assigned, so status text already written by ParseStatis
                    // (for example the unmounted notice) is kept in front of the error.
                    ResultOutput.Text += ErrorMessage;
                    _logger.Debug(ResultOutput.ToString());
                    ResultOutput.Print();
                }
                else if (MetaResultOutput.Items.Count > 0)
                {
                    _logger.Debug($"meta result written");
                    _logger.Debug(MetaResultOutput.ToString());
                    MetaResultOutput.Print();
                }
                else if (ResultOutput.Results.Count > 0)
                {
                    _logger.Debug($"result written");
                    _logger.Debug(ResultOutput.ToString());
                    ResultOutput.Print();
                }
                else
                {
                    ResultOutput.Error = true;
                    ResultOutput.Text = "No results returned.";
                    ResultOutput.Print();
                    _logger.Debug($"no result written");
                }

                return 0;
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occured", ex);


                // A new result object replaces ResultOutput, so channels gathered before the
                // exception are dropped. ErrorMessage may be null here, and concatenation treats
                // that as empty, leaving just the exception message after a space.
                ResultOutput = new Paessler.Xml.Prtg(ErrorMessage + " " + ex.Message) { Error = true };
                _logger.Debug(ResultOutput.ToString());
                ResultOutput.Print();
                return 5;
            }
            finally
            {
                // Runs on success and failure alike. Disconnect swallows close errors, so it
                // cannot replace the exit code or the printed output.
                Disconnect();
            }
        }

        /// <summary>
        /// Reads DAG copy health for one database on one server (work) or lists databases
        /// replicated to that server (meta).
        /// </summary>
        private static void GetDatabaseDAGInformation(Types.MethodTypes method)
        {
            switch (method)
            {
                case Types.MethodTypes.WorkMethod:
                    // The copy identity is built as database\server; for example Object "DB01" and
                    // server "ex01" become 'DB01\ex01' after quoting.
                    var psQueueResult = RunRequest($"Get-MailboxDatabaseCopyStatus {QuoteArgument(Paessler.Config.Config.Instance["Object"] + "\\" + Paessler.Config.Config.Instance["server"])}");

                    if (CheckNullAndCount(psQueueResult))
                    {
                        ParseStatis(psQueueResult, Types.DatabaseDAG);

                        // On Exchange 2010 the activation preference is read from the database
                        // object in a second call. ParseStatis then compares it with the
                        // active-copy flag stored by the first call, so these two calls must stay
                        // in this order.
                        if (ExchangeVersion == Types.ExchangeProductVersion.Exchange2010)
                        {
                            psQueueResult = RunRequest($"Get-MailboxDatabase {QuoteArgument(Paessler.Config.Config.Instance["Object"])}");
                            if (CheckNullAndCount(psQueueResult))
                            {
                                // Maps the ActivationPreference property to channel 1 of the
                                // result.
                                Tuple<int, string>[] items = { new Tuple<int, string>(1, "ActivationPreference") };
                                ParseStatis(psQueueResult, items);
                            }
                        }
                    }
                    else
                    {
                        throw new Exception($"No Database with ID '{Paessler.Config.Config.Instance["Object"]}\\{Paessler.Config.Config.Instance["server"]}' found");
                    }
                    break;

                case Types.MethodTypes.MetaMethod:

                    // Both name and id come from the database Name; the meta dictionary is filled
                    // only once per process because only one scan runs.
                    ChannelAssoc.Add("name", "Name");
                    ChannelAssoc.Add("id", "Name");

                    psQueueResult = RunRequest($"Get-MailboxDatabase -server {QuoteArgument(Paessler.Config.Config.Instance["server"])} -status");
                    if (CheckNullAndCount(psQueueResult))
                    {
                        // remoteOnly true keeps only objects whose ReplicationType is "Remote".
                        ParseMetaResult(psQueueResult, ChannelAssoc, MetaResultOutput, false, true);

                        // The public folder database query is wrapped in a Get-Command check, so
                        // servers without that cmdlet return nothing instead of raising an error.
                        // The doubled braces are escapes in the interpolated string and reach
                        // PowerShell as single braces.
                        psQueueResult = RunRequest($"if (Get-Command Get-PublicFolderDatabase -CommandType Function -errorAction SilentlyContinue) {{Get-PublicFolderDatabase -server {QuoteArgument(Paessler.Config.Config.Instance["server"])}}}");
                        if (CheckNullAndCount(psQueueResult))
                        {
                            ParseMetaResult(psQueueResult, ChannelAssoc, MetaResultOutput, false, true);
                        }
                    }
                    else
                    {
                        throw new Exception($"No DAG Mailbox found on server '{Paessler.Config.Config.Instance["server"]}'");
                    }

                    break;
            }

        }

        /// <summary>
        /// Work mode looks the database up by GUID among the server's mailbox databases and falls
        /// back to a public folder database by identity. Meta mode lists both kinds with their GUID
        /// as id. isBackup selects the Backup channel list instead of Database.
        /// </summary>
        private static void GetMailboxDBInformation(Types.MethodTypes method, bool isBackup = false)
        {
            Collection<PSObject>

            psQueueResult;

            switch (method)
            {
                case Types.MethodTypes.WorkMethod:
                    // Object is expected to hold a GUID string; GetMailboxDatabase compares it
                    // with each database's guid property by exact text.
                    psQueueResult = GetMailboxDatabase(Paessler.Config.Config.Instance["Object"] as string);
                    if (CheckNullAndCount(psQueueResult))
                    {
                        ParseStatis(psQueueResult, isBackup ? Types.Backup : Types.Database);
                    }
                    else
                    {
                        // Reached when no mailbox database matched, so the same Object value is
                        // tried as a public folder database identity before the scan fails.
                        psQueueResult = RunRequest($"Get-PublicFolderDatabase {QuoteArgument(Paessler.Config.Config.Instance["Object"])} -status");
                        if (CheckNullAndCount(psQueueResult))
                        {
                            ParseStatis(psQueueResult, isBackup ? Types.Backup : Types.Database);
                        }
                        else
                        {
                            throw new Exception($"No Database with ID '{Paessler.Config.Config.Instance["Object"]}' found");
                        }
                    }
                    break;

                case Types.MethodTypes.MetaMethod:

                    ChannelAssoc.Add("name", "Name");
                    ChannelAssoc.Add("id", "Guid");

                    psQueueResult = RunRequest($"Get-MailboxDatabase -server {QuoteArgument(Paessler.Config.Config.Instance["server"])} -status");

                    if (CheckNullAndCount(psQueueResult))
                    {
                        ParseMetaResult(psQueueResult, ChannelAssoc, MetaResultOutput, false, false);

                        // Same Get-Command guard as in the DAG meta scan, so servers without
                        // public folder databases still produce the mailbox database list.
                        psQueueResult = RunRequest($"if (Get-Command Get-PublicFolderDatabase -CommandType Function -errorAction SilentlyContinue) {{Get-PublicFolderDatabase -server {QuoteArgument(Paessler.Config.Config.Instance["server"])}}}");
                        if (CheckNullAndCount(psQueueResult))
                        {
                            ParseMetaResult(psQueueResult, ChannelAssoc, MetaResultOutput, false, false);
                        }
                    }
                    else
                    {
                        throw new Exception($"No Mailbox found on server '{Paessler.Config.Config.Instance["server"]}'");
                    }

                    break;
            }

        }

        /// <summary>
        /// Reads statistics for one public folder (work) or lists all folders recursively with
        /// their EntryID as id (meta).
        /// </summary>
        private static void GetPublicFolderInformation(Types.MethodTypes method)
        {
            switch (method)
            {
                case Types.MethodTypes.WorkMethod:
                    // A value beginning with a backslash is a folder path, not an EntryID. It is
                    // first replaced in the config with the matching folder's EntryID, which the
                    // statistics call then receives.
                    if (Paessler.Config.Config.Instance["Object"].ToString().StartsWith(@"\"))
                    {
                        ConvertIdentitytoEntryID();
                    }

                    Collection<PSObject> psQueueResult = RunRequest($"Get-PublicFolderStatistics  {QuoteArgument(Paessler.Config.Config.Instance["Object"])}");

                    if (CheckNullAndCount(psQueueResult))
                    {
                        ParseStatis(psQueueResult, Types.PublicFolder);
                    }
                    else
                    {
                        throw new Exception($"No PublicFolder with ID '{Paessler.Config.Config.Instance["Object"]}' found");
                    }

                    break;

                case Types.MethodTypes.MetaMethod:
                    ChannelAssoc.Add("name", "Name");
                    ChannelAssoc.Add("id", "EntryID");

                    psQueueResult = RunRequest("Get-PublicFolder -Recurse");

                    if (CheckNullAndCount(psQueueResult))
                    {
                        // folderpath true appends the folder Identity to each name and skips the
                        // root folder "\".
                        ParseMetaResult(psQueueResult, ChannelAssoc, MetaResultOutput, true);
                    }
                    else
                    {
                        throw new Exception("No Public folder found");
                    }

                    break;
            }
        }

        /// <summary>
        /// Reads statistics for one mailbox identity (work) or lists every mailbox on the server by
        /// display name and MapiIdentity (meta).
        /// </summary>
        private static void GetMailboxInformation(Types.MethodTypes method)
        {
            switch (method)
            {
                case Types.MethodTypes.WorkMethod:
                    Collection<PSObject> psQueueResult = RunRequest($"Get-MailboxStatistics {QuoteArgument(Paessler.Config.Config.Instance["Object"])}");

                    if (CheckNullAndCount(psQueueResult))
                    {
                        ParseStatis(psQueueResult, Types.Mailbox);
                    }
                    else
                    {
                        throw new Exception($"No Mailbox with ID '{Paessler.Config.Config.Instance["Object"]}' found");
                    }

                    break;

                case Types.MethodTypes.MetaMethod:

                    ChannelAssoc.Add("name", "DisplayName");
                    ChannelAssoc.Add("id", "MapiIdentity");

                    psQueueResult = RunRequest($"Get-MailboxStatistics -server {QuoteArgument(Paessler.Config.Config.Instance["server"])}");
                    if (CheckNullAndCount(psQueueResult))
                    {
                        ParseMetaResult(psQueueResult, ChannelAssoc, MetaResultOutput, false, false);
                    }
                    else
                    {
                        throw new Exception($"No Mailbox found on server '{Paessler.Config.Config.Instance["server"]}'");
                    }

                    break;
            }
        }

        /// <summary>
        /// Records an error only when none is set yet, so the first error message wins over later
        /// ones.
        /// </summary>
        static void CheckAndModifyErrorMessage(string errmsg)
        {
            if (string.IsNullOrEmpty(ErrorMessage)) { ErrorMessage = errmsg; }
        }

        /// <summary>
        /// Declares every accepted argument. The first value is the name used for lookups through
        /// Config.Instance[...], the second is the command-line form. Port is limited to 1–65535,
        /// which keeps the ushort conversion in ConnectToExchange from overflowing.
        /// </summary>
        public static void InitializeCommandlineParam()
        {
            Paessler.Config.Config.Instance.Items.Add(new Paessler.Config.ConfigItem("server", "server", "The host address of the exchange server", mandatory: true));
            Paessler.Config.Config.Instance.Items.Add(new Paessler.Config.ConfigItemInteger("port", "port", "The port of the exchange server", mandatory: false) { Minimum = 1, Maximum = 65535 });
            Paessler.Config.Config.Instance.Items.Add(new Paessler.Config.ConfigItem("username", "user", "Username", mandatory: true));
            Paessler.Config.Config.Instance.Items.Add(new Paessler.Config.ConfigItem("password", "password", "Password", mandatory: true));
            Paessler.Config.Config.Instance.Items.Add(new Paessler.Config.ConfigItem("Encrypted Password", "secpw", "Password as Base64 String", mandatory: false));
            Paessler.Config.Config.Instance.Items.Add(new Paessler.Config.ConfigItem("unmounted", "unmount", "How to handle the unmount state", mandatory: false));
            Paessler.Config.Config.Instance.Items.Add(new Paessler.Config.ConfigItem("remount", "remount", "Shall a remount tried or not", mandatory: false));
            Paessler.Config.Config.Instance.Items.Add(new Paessler.Config.ConfigItem("Item", "item", "What operation should be run", mandatory: true));
            Paessler.Config.Config.Instance.Items.Add(new Paessler.Config.ConfigItem("Object", "object", "Arguments for operation", mandatory: false));

            Paessler.Config.Config.Instance.Items.Add(new Paessler.Config.ConfigItem("Debugfile", "debugfile", "Path to debug log", mandatory: false));
        }

        /// <summary>
        /// Builds one discovery item per PowerShell object. Each paramNames key becomes an item
        /// property filled from the mapped PowerShell property when that value is non-null.
        /// remoteOnly keeps only objects whose ReplicationType equals "Remote". folderpath appends
        /// " - Identity" to the name, except for objects whose text is the PublicFolderStatistics
        /// type name, and drops the root folder.
        /// </summary>
        public static void ParseMetaResult(Collection<PSObject> psResult, Dictionary<string, string> paramNames, Paessler.Xml.PrtgMeta result, bool folderpath = false, bool remoteOnly = false)
        {
            foreach (var singleMailbox in psResult)
            {
                Paessler.Xml.MetaItem newMetaItem = new Paessler.Xml.MetaItem();

                // With remoteOnly set, an object lacking ReplicationType makes the lookup return
                // null and the Value access throw; without it, the property is never read.
                if (!remoteOnly || singleMailbox.Properties["ReplicationType"].Value.Equals("Remote"))
                {

                    foreach (KeyValuePair<string, string> pair in paramNames)
                    {
                        if (singleMailbox.Properties[pair.Value]?.Value != null)
                        {
                            newMetaItem.Properties[pair.Key] = singleMailbox.Properties[pair.Value].Value.ToString();
                        }

                    }
                    if (folderpath && singleMailbox.ToString() != "Microsoft.Exchange.Data.Mapi.PublicFolderStatistics")
                    {
                        var prop = singleMailbox.Properties["Identity"];
                        if (prop != null)
                        {
                            if (prop.Value != null)
                            {
                                // The root folder "\" is skipped entirely, so it never appears as
                                // a discoverable item.
                                if (prop.Value.ToString() == @"\") { continue; }
                                // For example name "Sales" with Identity "\Sales" becomes "Sales -
                                // \Sales".
                                newMetaItem.Properties["name"] += " - " + prop.Value.ToString();
                            }
                        }
                    }
                    result.Items.Add(newMetaItem);
                }
            }
        }

        /// <summary>
        /// Fills unset optional values (unmounted "warning", remount "false", port 80) and, for a
        /// supplied Encrypted Password, overwrites password with its decoded text. The decoded
        /// value therefore wins over the plain password argument.
        /// </summary>
        public static void SetDefaultArguments()
        {
            foreach (Paessler.Config.ConfigItem item in Paessler.Config.Config.Instance.Items)
            {
                if (item.Value == null) {
                    switch (item.Name)
                    {
                        case "unmounted":
                            item.Value = "warning";
                            break;
                        case "remount":
                            item.Value = "false";
                            break;
                        case "port":
                            item.Value = 80;
                            break;
                    }
                }
                else
                {
                    if (item.Name == "Encrypted Password" && item.Value != null)
                    {
                        {
                            // The value is decoded as Base64 and read as UTF-8; for example
                            // "cGFzcw==" becomes "pass". Invalid Base64 throws FormatException,
                            // which Main's catch reports.
                            Paessler.Config.Config.Instance["password"] = Encoding.UTF8.GetString(Convert.FromBase64String((string)Paessler.Config.Config.Instance["Encrypted Password"]));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the plain password one character at a time into a SecureString, because
        /// PSCredential accepts only that type. A null string throws here, but password is a
        /// mandatory item.
        /// </summary>
        static SecureString CreatePassword(string strPassword)
        {
            SecureString securePassword = new SecureString();
            string plainPassword = strPassword;
            for (int i = 0; i < plainPassword.Length; i++)
            {
                char letter = plainPassword[i];
                securePassword.AppendChar(letter);
            }
            return securePassword;
        }
        
        /// <summary>
        /// True only for a non-null collection with at least one object; every scan uses it to tell
        /// "found" from "not found".
        /// </summary>
        public static bool CheckNullAndCount(Collection<PSObject> powershellResult)
        {
            return (powershellResult != null && powershellResult.Count > 0);
        }

        /// <summary>
        /// Writes every object of a result to its own log file through a separate logger, for
        /// inspecting the property sets that PowerShell returns.
        /// </summary>
        public static void DebugParsePObjecttoFile(Collection<PSObject> result, string filename)
        {
            var fileLogger = new Paessler.Logging.Logger(filename, true);
            foreach (PSObject obj in result)
            {
                Utils.LogPSObject(fileLogger, obj);
            }
        }

        /// <summary>
        /// Opens an unencrypted WSMan session on the configured port to the /Powershell endpoint
        /// with the Exchange shell URI, using Kerberos with the given user and password. A
        /// transport failure sets a user-facing ErrorMessage and rethrows.
        /// </summary>
        public static void ConnectToExchange()
        {
            _logger.Debug("prepare connection");
            _logger.Debug("  user:   " + (Paessler.Config.Config.Instance["username"] as string));
            _logger.Debug("  server: " + (Paessler.Config.Config.Instance["server"] as string));

            var credentials = new PSCredential(Paessler.Config.Config.Instance["username"] as string,
                CreatePassword(Paessler.Config.Config.Instance["password"] as string));

            var connectioninfo =
        new WSManConnectionInfo(false, Paessler.Config.Config.Instance["server"] as string,
                                Int32.Parse(Convert.ToUInt16(Paessler.Config.Config.Instance["port"]).ToString()),
                                "/Powershell",
                                "http://schemas.microsoft.com/powershell/Microsoft.Exchange", credentials)
                                {
                                    // Allows one redirect. The timeouts are in milliseconds:
                                    // 180000 for open and operation, and 240000 for idle.
                                    MaximumConnectionRedirectionCount = 1,
                                    AuthenticationMechanism = AuthenticationMechanism.Kerberos,
                                    OpenTimeout = 3 * 60 * 1000,        // 3 minutes open timeout to avoid timing out too early
                                    OperationTimeout = 3 * 60 * 1000,   // 3 minutes operation timeout to avoid timing out too early
                                    IdleTimeout = 4 * 60 * 1000         // 4 minutes idle timeout to avoid timeout
                                };

            // The runspace and its state handler are created only once, so a second call reopens
            // the same runspace instead of subscribing the handler again.
            if (Runspace == null)
            {
                _logger.Debug($"creating runspace");
                Runspace = RunspaceFactory.CreateRunspace(connectioninfo);

                Runspace.StateChanged += new EventHandler<RunspaceStateEventArgs>(RunspaceStateChanged);
            }

            try
            {
                _logger.Debug($"opening runspace");
                Runspace.Open();
                
                _logger.Debug($"opened runspace");
            }
            catch (System.Management.Automation.Remoting.PSRemotingTransportException)
            {
                _logger.Error($"error during opening the runspace");

                // Set before rethrowing so Main's catch can print this text ahead of the transport
                // exception message.
                ErrorMessage = "The Sensor can not connect to the Device using Remote-PowerShell. \r\n                    Ensure that remote management is enabled on the Exchange Server and the user-name and password is correct. \r\n                    See http://kb.sensorvendor.example/knowledgebase/en/topic/54353 for details.";
                throw;
            }
        }

        /// <summary>
        /// Closes the runspace only when its state is Opened. Close errors are logged and not
        /// rethrown, so the method is harmless after a failed connect.
        /// </summary>
        public static void Disconnect()
        {
            if (Runspace != null)
            {
                if (Runspace.RunspaceStateInfo.State.ToString().Equals("Opened"))
                {
                    try
                    {
                        _logger.Debug($"closing runspace");
                        Runspace.Close();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"error during runspace close", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps a value in a single-quoted PowerShell string literal
        /// </summary>
        private static string QuoteArgument(object value)
        {
            // Null becomes an empty literal ''. Each single quote, including the typographic
            // variants that PowerShell also accepts as quotes, is doubled, so the value cannot end
            // the literal. For example O'Neil becomes 'O''Neil'.
            string text = value?.ToString() ?? string.Empty;
            return "'" + Regex.Replace(text, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }
        
        /// <param name="items">
        /// Tuple Int, String where Int Value 1==Size 2==Count 30=BoolYesOk 31=BoolYesWarning
        ///  32=BoolNoOk 33=BoolNoState 4=Time 90=default/empty
        ///  91=ActivationState 92=ContentIndexState 93=DatabaseState 94=ActivationPreference
        /// </param>
        public static void ParseStatis(Collection<PSObject> psResult, Tuple<int, string>[] items)
        {
            // toParse holds every member of the single result object under its lowercase name.
            // toResult keeps selected mapped values so later items in the same call can read them.
            Dictionary<string, Object> toParse = new Dictionary<string, Object>();
            Dictionary<string, Object> toResult = new Dictionary<string, Object>();
          
            // Exactly one object is required: more is reported as ambiguous and zero as no result,
            // both as exceptions that end the scan.
            if (psResult.Count == 1)
            {
                foreach (PSMemberInfo r in psResult[0].Members)
                {
                    toParse[r.Name.ToLower()] = r.Value;
                }
            }
            else
            {
                throw new Exception((psResult.Count > 1) ? "Ambiguous result-set, check settings" : "no result from remote system, check settings");
            }

            // Items are processed in array order. Each property found on the object yields one
            // result with the tuple's channel number; properties not present produce no channel.
            foreach (Tuple<int, string> r in items)
            {
                string val = r.Item2.ToLower();

                if (toParse.ContainsKey(val))
                {
                    Paessler.Xml.Result newRes = new Paessler.Xml.Result(r.Item1);
                    int type = 0;

                    // The value kind comes from which Types.Units list contains the lowercase
                    // property name, checked in this order with the first match winning.
                    // ActivationPreference is matched by name only when it is in no list. A
                    // property in none of them keeps type 0 and reaches the default branch.
                    if (Types.Units["Size"].Contains(val))
                    {
                        type = 1;
                    }
                    else if (Types.Units["Count"].Contains(val))
                    {
                        type = 2;
                    }
                    else if (Types.Units["BoolYesOK"].Contains(val))
                    {
                        type = 30;
                    }
                    else if (Types.Units["BoolYesWarning"].Contains(val))
                    {
                        type = 31;
                    }
                    else if (Types.Units["BoolNoOK"].Contains(val))
                    {
                        type = 32;
                    }
                    else if (Types.Units["BoolNoState"].Contains(val))
                    {
                        type = 33;
                    }
                    else if (Types.Units["timesince"].Contains(val))
                    {
                        type = 4;
                    }
                    else if (Types.Units["text"].Contains(val))
                    {
                        type = 90;
                    }
                    else if (Types.Units["ActivationState"].Contains(val))
                    {
                        type = 91;
                    }
                    else if (Types.Units["contentindexstate"].Contains(val))
                    {
                        type = 92;
                    }
                    else if (Types.Units["status"].Contains(val))
                    {
                        type = 93;
                    }
                    else if (val.Equals("activationpreference"))
                    {
                        type=94;
                    }

                    switch (type)
                    {
                        case 1:
                            if (toParse.ContainsKey(val) && toParse[val] != null)
                            {
                                // Exchange size values print as text such as "1.5 GB
                                // (1,610,612,736 bytes)"; the regex takes the bracketed byte count
                                // and strips commas, giving 1610612736.
                                var reex = new Regex(@"\((.*?) bytes\)");
                                var m = reex.Match(toParse[val].ToString());
                                newRes.IntValue = Convert.ToInt64(m.Groups[1].Value.Replace(",", "")); 
                            }
                            else { newRes.IntValue = 0; }
                            break;
                        case 2:
                            // Count properties are converted directly to Int64, so a null value
                            // becomes 0.
                            newRes.IntValue = Convert.ToInt64(toParse[val]);
                            break;
                        case 4:
                            if (toParse.ContainsKey(val) && toParse[val] != null)
                            {
                                // Reports the hours elapsed since the timestamp, rounded to two
                                // decimals; a backup taken 36 hours and 18 minutes ago gives 36.3.
                                newRes.FloatValue = Math.Round(DateTime.Now.Subtract((DateTime)toParse[val]).TotalHours,2);
                            }
                            else {
                                // A null last-full-backup time sets a warning and explanation text
                                // and leaves the channel value unset. Other null times report 0
                                // hours.
                                if (val == "lastfullbackup" && toParse[val] == null) { 
                                    ResultOutput.Text += "Last Full Backup property was reported as 'null'. Please check if a backup was performed.";
                                    newRes.Warning = true;
                                }
                                else
                                {
                                    newRes.FloatValue = 0;
                                }
                            }
                            break;
                        case 30:
                        case 31:
                        case 32:
                        case 33:
                            // All four boolean kinds are reported as 1 for true and 0 for false;
                            // the OK, warning and state meaning is not applied here.
                            newRes.IntValue = Convert.ToBoolean(toParse[val]) ? 1 : 0;
                            break;
                        case 90:
                            switch (val)
                            {
                                case "activedatabasecopy":
                                    // Relies on an "activecopy" value stored in toResult by an
                                    // earlier item of the same call. The active database copy name
                                    // becomes the result text only when that value is 1 or 2.
                                    if (Convert.ToInt64(toResult["activecopy"]).Equals(1) || Convert.ToInt64(toResult["activecopy"]).Equals(2))
                                    {
                                        ResultOutput.Text = "ActiveDbCopy: " + (string)toParse[val];
                                    }
                                    break;
                                case "contentindexerrormessage":
                                    string message = (string)toParse[val];
                                    if (!string.IsNullOrEmpty(message))
                                    {
                                        // Assigns rather than appends, so a non-empty content
                                        // index error replaces any earlier status text.
                                        ResultOutput.Text = $"Content Index Error Message: " + message;
                                    }
                                    break;
                            }
                            break;
                        case 91:
                            // The flag is also kept in the static field, so a later
                            // ActivationPreference item can use it, even one processed in a
                            // separate ParseStatis call.
                            var status = Convert.ToBoolean(toParse[val]);
                            temporaryDAGActiveCopyStatus = status;

                            if (toParse.Keys.Contains("activationpreference"))
                            {
                                // Value codes: preferred copy (preference 1) and active gives 0,
                                // preferred and inactive gives 2, non-preferred and active gives
                                // 3, non-preferred and inactive gives 1.
                                if (toParse["activationpreference"].Equals(1))
                                {
                                    newRes.IntValue = status ? 0 : 2;
                                }
                                else
                                {
                                    newRes.IntValue = status ? 3 : 1;
                                }
                            }
                            else
                            {
                                // Without a preference the value is 0 for active and 1 for
                                // inactive. Outside Exchange 2010 this also notes that the
                                // database is not a DAG member.
                                newRes.IntValue = status ? 0 : 1;

                                if (ExchangeVersion != Types.ExchangeProductVersion.Exchange2010)
                                {
                                    ResultOutput.Text += $" This database is not a DAG-member";
                                }
                            }

                            if (!toResult.Keys.Contains(val))
                            {
                                toResult.Add(val, newRes.IntValue);
                            }

                            break;
                        case 92:
                            // The raw state is looked up in Types.ContentIndexStates; a state not
                            // in the table reports 2.
                            if (Types.ContentIndexStates.Keys.Contains(toParse[val]))
                            {
                                newRes.IntValue = Convert.ToInt64(Types.ContentIndexStates[toParse[val].ToString()]);
                                toResult.Add(val, newRes.IntValue);
                            }
                            else
                            {
                                newRes.IntValue = 2;
                            }
                            break;
                        case 93:
                            // The raw state is looked up in Types.DbStates; a state not in the
                            // table reports 16.
                            if (Types.DbStates.Keys.Contains(toParse[val]))
                            {
                                newRes.IntValue = Convert.ToInt64(Types.DbStates[toParse[val].ToString()]);
                                toResult.Add(val, newRes.IntValue);
                            }
                            else
                            {
                                newRes.IntValue = 16;
                            }
                            break;
                        case 94:
                            try
                            {
                                // The preference arrives as a list of strings shaped like "[EX01,
                                // 2]". Splitting on the comma gives "[EX01" and " 2]". The first
                                // loses its leading character and the second its space and closing
                                // bracket, so the entry becomes EX01 → 2.
                                ArrayList apRaw = (ArrayList)(toParse[val] as PSObject).ImmediateBaseObject;
                                Dictionary<string, int> activationPreference = new Dictionary<string, int>();
                                foreach (string slot in apRaw)
                                {
                                    string[] tSlot = slot.Trim().Split(',');
                                    string tSlotKey = tSlot[0].Substring(1).Trim();
                                    string tSlotVal = tSlot[1].Substring(1, tSlot[1].Length - 2).Trim();
                                    activationPreference.Add(tSlotKey, Convert.ToInt32(tSlotVal));
                                }
                                // The configured host is reduced to its first DNS label in upper
                                // case, for example "ex01.corp.local" becomes "EX01", to match the
                                // server keys in the list.
                                var severname = (Paessler.Config.Config.Instance["server"] as string).Split(new char[] { '.' })[0].ToUpper();
                                if (activationPreference.ContainsKey(severname))
                                {
                                    var ap = activationPreference[severname];
                                    var act = temporaryDAGActiveCopyStatus;

                                    // The same codes as the activation state branch, combining
                                    // this server's preference with the active flag stored
                                    // earlier: 0, 2, 3 or 1.
                                    if (ap.Equals(1))
                                    {
                                        newRes.IntValue = act ? 0 : 2;
                                    }
                                    else
                                    {

                                        newRes.IntValue = act ? 3 : 1;
                                    }
                                }
                                else
                                {
                                    throw new Exception("Could not find activationpreference in parameter given.");
                                }
                            }
                            catch
                            {
                                // Any parse failure, cast failure or missing server entry turns
                                // into a warning with value 4 rather than aborting the scan.
                                newRes.Warning = true;
                                newRes.IntValue = 4;
                            }
                            break;
                        default:
                            // Properties without a special kind produce a channel with no value
                            // set; their raw value is only kept in toResult for later items, and a
                            // repeated name would make Add throw.
                            toResult.Add(val, toParse[val]);
                            break;
                    }
                    // Gather additional information about the status of the mailbox and notify
                    // the user about this.
                    if (val == "mounted" && toParse[val] != null)
                    {
                        // An unmounted database adds a notice and may trigger a mount attempt.
                        // With unmounted set to "error" the whole scan fails with the gathered
                        // text; otherwise the channel is marked as a warning.
                        if (!Convert.ToBoolean(toParse[val]))
                        {
                            ResultOutput.Text += "The Database is currently not mounted.";

                            if (Convert.ToBoolean(Paessler.Config.Config.Instance["remount"]))
                            {
                                // The mount target is the database Name, or DisplayName when the
                                // object has no Name member.
                                string tMBX = toParse.ContainsKey("name") ? toParse["name"].ToString() : toParse["displayname"].ToString();
                                RunRequest("Mount-DataBase -Identity " + QuoteArgument(tMBX));

                                ResultOutput.Text += " Trying to remount...";
                            }
                            if ((Paessler.Config.Config.Instance["unmounted"] as string) == "error")
                            {
                                throw new Exception(ResultOutput.Text);
                            }
                            else
                            {
                                newRes.Warning = true;
                            }
                        }
                    }

                    ResultOutput.Results.Add(newRes);
                }
            }
        }

        /// <summary>
        /// Work mode totals MessageCount over all queues into channels 1 to 4 (active, retry,
        /// poison, unreachable). Meta mode lists the configured server when it is Exchange 2010 or
        /// later with a hub transport, edge or client access role. A caller may pass a queue result
        /// to skip the Get-Queue call.
        /// </summary>
        public static void GetMailQueueInformation(Types.MethodTypes method, Collection<PSObject> psQueueResult=null)
        {
            switch (method)
            {
                case Types.MethodTypes.WorkMethod:

                    int activeCount = 0;
                    int readyCount = 0;
                    int poisonCount = 0;
                    int unreachableCount = 0;

                    Dictionary<int, int> queueInfo = new Dictionary<int, int>();

                    if (psQueueResult==null)
                    {
                        psQueueResult = RunRequest("Get-Queue");
                    }


                    foreach (PSObject queue in psQueueResult)
                    {
                        // Queues are classified by the end of their identity. Poison and
                        // Unreachable queues are counted separately and every other queue counts
                        // as active.
                        if (queue.Properties["Identity"].Value.ToString().EndsWith("Poison"))
                        {
                            poisonCount += (int)queue.Properties["MessageCount"].Value;
                        }
                        else if (queue.Properties["Identity"].Value.ToString().EndsWith("Unreachable"))
                        {
                            unreachableCount += (int)queue.Properties["MessageCount"].Value;
                        }
                        else
                        {
                            activeCount += (int)queue.Properties["MessageCount"].Value;
                        }
                        // Retry status is counted in addition to the identity class. For example,
                        // queues Poison 3, Unreachable 2 and one retrying delivery queue with 5
                        // give active 5, retry 5, poison 3 and unreachable 2.
                        if (queue.Properties["Status"].Value.ToString().Equals("Retry"))
                        {
                            readyCount += (int)queue.Properties["MessageCount"].Value;
                        }
                    }
                    queueInfo.Add(1, activeCount);
                    queueInfo.Add(2, readyCount);
                    queueInfo.Add(3, poisonCount);
                    queueInfo.Add(4, unreachableCount);

                    foreach (var queueType in queueInfo)
                    {
                        // The dictionary key is the channel number and the value its message
                        // total, giving four results in insertion order.
                        Paessler.Xml.Result queueResult = new Paessler.Xml.Result(queueType.Key, (long)queueType.Value);
                        ResultOutput.Results.Add(queueResult);
                    }
                    break;

                case Types.MethodTypes.MetaMethod:

                    _logger.Info($"performing 'metaqueue' scan");

                    var request = $"Get-ExchangeServer {QuoteArgument(Paessler.Config.Config.Instance["server"])}";
                    _logger.Debug($"  running requests '{request}'");

                    psQueueResult = RunRequest(request);
                    if (CheckNullAndCount(psQueueResult))
                    {
                        foreach (PSObject result in psQueueResult)
                        {
                            Utils.LogPSObject(_logger, result);

                            // only the server matching the configured host (by FQDN or name) is considered
                            if (!result.Properties["Fqdn"].Value.ToString().ToLower().Equals(((string)Paessler.Config.Config.Instance["server"])?.ToLower())
                                && !result.Properties["Name"].Value.ToString().ToLower().Equals(((string)Paessler.Config.Config.Instance["server"])?.ToLower())) { continue; }

                            // Issue #3: When using metaqueue to discover a cluster Exchange-Server where hub transport is not listed as a server role (active server is not write-protected)
                            //      we can allow monitoring of Queue (however, it's not guaranteed that the mailbox-scans complete)
                            if ((bool)result.Properties["IsE14OrLater"].Value
                                && ((bool)result.Properties["IsHubTransportServer"].Value || (bool)result.Properties["IsEdgeServer"].Value || (bool)result.Properties["IsClientAccessServer"].Value))
                            {
                                // Name and Id are both the server name; a server that matches but
                                // lacks the listed roles adds no item, and Main then prints the
                                // fallback error.
                                Paessler.Xml.MetaItem newMetaItem = new Paessler.Xml.MetaItem
                                {
                                    Properties =
                                    {
                                        ["Name"] = result.Properties["Name"].Value.ToString(),
                                        ["Id"] = result.Properties["Name"].Value.ToString()
                                    }
                                };

                                MetaResultOutput.Items.Add(newMetaItem);
                            }
                        }
                    }
                    else
                    {
                        _logger.Debug($"  -> retrieved result was empty");
                        throw new Exception("The MessageQueue can only be retrieved from an ExchangeServer 2010 or later that has the Role 'HubTransport' or 'EdgeTransport' or 'ClientAccessServer'. See http://kb.sensorvendor.example/knowledgebase/en/topic/54353 for details. ");
                    }
                    break;

            }
        }

        /// <summary>
        /// Runs a request using the powershell interface
        /// </summary>
        public static Collection<PSObject> RunRequest(string script)
        {
            Collection<PSObject> psObjects = null;

            try
            {
                _logger.Debug("Running script: '" + script + "'");

                Pipeline pipeline = Runspace.CreatePipeline();
                pipeline.Commands.AddScript(script);
                psObjects = pipeline.Invoke();

                _logger.Debug($"- results begin");
                foreach (PSObject obj in psObjects)
                {
                    Utils.LogPSObject(_logger, obj);
                }
                _logger.Debug($"- results end");
            }
            catch (System.Management.Automation.RemoteException)
            {
                _logger.Error($"Error in RunRequest " + script);

                ErrorMessage = "The Sensor was able to connect to the Device using Remote-PowerShell but couldn't retrieve access to Remote Exchange Management Shell. Ensure that remote management is enabled on the Exchange Server and the user has sufficient rights. See http://kb.sensorvendor.example/knowledgebase/en/topic/54353 for details. ";
                throw;
            }

            return psObjects;
        }

        /// <summary>
        /// Extracts the Databases from the Result and returns them as separate Collection
        /// </summary>
        /// <param name="result">can be NULL, then an additional PowershellCall will be performed. If filled with values, the values will be used</param>
        public static Collection<PSObject> GetMailboxDatabase(string mailboxGuid, Collection<PSObject> result=null)
        {
            Collection<PSObject> mailboxStats = new Collection<PSObject>();

            if (result == null)
            {
                result = RunRequest("Get-Mailboxdatabase -server " + QuoteArgument(Paessler.Config.Config.Instance["server"]) + " -status");
            }

            foreach (PSObject mbx in result)
            {
                if (mbx.Properties["guid"] != null)
                {
                    if (mbx.Properties["guid"].Value.ToString() == mailboxGuid)
                    {
                        mailboxStats.Add(mbx);
                    }
                }
            }
            return mailboxStats;
        }
        /// <summary>
        /// Gets the Server Version from Powershell
        /// </summary>
        /// <param name="result">Result from the 'Get-ExchangeServer' call (executed is not filled)</param>
        public static void GetExchangeProductVersion(Collection<PSObject> result = null)
        {
            if (result == null)
            {
                _logger.Info($"running 'Get-ExchangeServer'");
                result = RunRequest("Get-ExchangeServer");
            }

            if (!CheckNullAndCount(result))
            {
                _logger.Info("  result is empty -> Exchange2010");
                ExchangeVersion = Types.ExchangeProductVersion.Exchange2010;
            }
            else
            {
                foreach (PSObject obj in result)
                {
                    Utils.LogPSObject(_logger, obj);

                    if (ExchangeVersion == Types.ExchangeProductVersion.Exchange2010)
                    {
                        if (obj.Properties["IsE14OrLater"] == null
                             || !obj.Properties["IsE14OrLater"].Value.Equals(false)
                             || obj.Properties["IsE15OrLater"] == null
                             || !obj.Properties["IsE15OrLater"].Value.Equals(false)
                             || obj.Properties["AdminDisplayVersion"] != null)
                        {
                            // For example "Version 15.1 (Build 2507.6)" splits into "Version",
                            // "15.1" and so on, which selects Exchange 2016.
                            string[] exchvers = obj.Properties["AdminDisplayVersion"].Value.ToString().Split(' ');
                            if (exchvers.Length > 1)
                            {
                                switch (exchvers[1])
                                {
                                    case "15.0":
                                        ExchangeVersion = Types.ExchangeProductVersion.Exchange2013;
                                        break;
                                    case "15.1":
                                        ExchangeVersion = Types.ExchangeProductVersion.Exchange2016;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a backslash folder path in the Object setting with the EntryID of the folder
        /// whose Identity matches it exactly. When no folder matches, Object is left unchanged. The
        /// optional parameters let a caller supply its own config and folder list instead of the
        /// singleton and a live query.
        /// </summary>
        public static void ConvertIdentitytoEntryID(Paessler.Config.Config unittestConfig=null, Collection<PSObject> unittestPsObjects=null )
        {
            var Config = unittestConfig ?? Paessler.Config.Config.Instance;

            string checkObject = Config["Object"].ToString();
            Collection<PSObject> psQueueResult = unittestPsObjects ?? RunRequest("Get-PublicFolder -Recurse");

            foreach (PSObject obj in psQueueResult)
            {
                // Every matching folder overwrites Object, so the last match in the list
                // determines the EntryID used.
                if (obj.Properties["Identity"].Value.ToString() == checkObject)
                {
                    Config["Object"] = obj.Properties["EntryID"].Value;
                }
            }

        }
    }
}
