/*
 * Static lookup tables that map Exchange property names to display categories, translate state
 * names into numeric codes, and list the properties read for each kind of object, together with
 * two small enums. The tuple arrays use the mixed-case property names, while Units holds the same
 * names in lowercase.
 */
using Config = Lordalix.Config.Config;
using Logger = Lordalix.Logging.Logger;
using LogLevel = Lordalix.Logging.LogLevel;
using XmlProducer = Lordalix.Xml.XmlProducer;
using XmlProducerMode = Lordalix.Xml.XmlProducerMode;
using PowerShell = System.Management.Automation.PowerShell;

using System;
using System.Collections.Generic;

namespace ExchangeSensorPS
{
    public class Types
    {
        /// <summary>
        /// Keys are unit categories and values are lowercase property names, so a name from the
        /// tuple arrays matches only once lowercased: TotalItemSize becomes totalitemsize under
        /// Size. BoolNoOK has an empty array, so no property falls under it. Each property name
        /// appears under only one category.
        /// </summary>
        public static readonly Dictionary<string, string[]> Units = new Dictionary<string, string[]>
        {
            {"Size", new[] {"databasesize", "totalitemsize"}},
            {"Count", new[] {"itemcount", "singlepagerestore", "copyqueuelength", "replayqueuelength"}},
            {"BoolYesOK", new[] {"isvalid", "mounted"}},
            {"BoolYesWarning", new[] {"activationsuspended"}},
            {"BoolNoOK", new string[] {}},
            {"BoolNoState", new[] {"backupinprogress", "logreplayqueueincreasing", "logcopyqueueincreasing"}},
            {"timesince", new[] {"lastcopybackup", "lastlogontime", "lastmodificationtime", "lastdifferentialbackup", "lastincrementalbackup", "lastfullbackup"}},
            {"text", new[] {"activedatabasecopy", "contentindexerrormessage"}},
            {"ActivationState", new[] {"activecopy"}},
            {"contentindexstate", new[] {"contentindexstate"}},
            {"status", new[] {"status"}}
        };

        /// <summary>
        /// Maps each database copy state name to a distinct numeric string from "0" to "15". Only
        /// these sixteen names have a code.
        /// </summary>
        public static readonly Dictionary<string, string> DbStates = new Dictionary<string, string>
        {
            {"Healthy", "0"}, {"Mounted", "1"}, {"SeedingSource", "2"}, {"Seeding", "3"}, {"Initializing", "4"},
            {"Resynchronizing", "5"}, {"Mounting", "6"}, {"Dismounting", "7"}, {"SinglePageRestore", "8"},
            {"DisconnectedAndHealthy", "9"}, {"DisconnectedAndResynchronizing", "10"}, {"Suspended", "11"},
            {"Failed", "12"}, {"FailedAndSuspended", "13"}, {"Dismounted", "14"}, {"ServiceDown", "15"}
        };

        /// <summary>
        /// Healthy, Disabled and Suspended all map to "0", so the code alone cannot tell those
        /// three states apart. Crawling is "1" and Failed is "2".
        /// </summary>
        public static readonly Dictionary<string, string> ContentIndexStates = new Dictionary<string, string>
        {
            {"Healthy", "0"}, {"Disabled", "0"}, {"Suspended", "0"}, {"Crawling", "1"}, {"Failed", "2"}
        };

        /// <summary>
        /// Each tuple pairs a position, counting from 1, with a property name. The same layout is
        /// used by every array below.
        /// </summary>
        public static readonly Tuple<int, string>[] Mailbox =
        {
            Tuple.Create(1, "ItemCount"),
            Tuple.Create(2, "TotalItemSize"),
            Tuple.Create(3, "LastLogonTime")
        };

        public static readonly Tuple<int, string>[] PublicFolder =
        {
            Tuple.Create(1, "ItemCount"),
            Tuple.Create(2, "TotalItemSize"),
            Tuple.Create(3, "LastModificationTime")
        };

        /// <summary>
        /// Three of these five backup properties are listed under timesince in Units, and
        /// BackupInProgress is listed under BoolNoState.
        /// </summary>
        public static readonly Tuple<int, string>[] Backup =
        {
            Tuple.Create(1, "LastFullBackup"),
            Tuple.Create(2, "BackupInProgress"),
            Tuple.Create(3, "LastCopyBackup"),
            Tuple.Create(4, "LastDifferentialBackup"),
            Tuple.Create(5, "LastIncrementalBackup")
        };

        public static readonly Tuple<int, string>[] Database =
        {
            Tuple.Create(1, "DatabaseSize"),
            Tuple.Create(2, "IsValid"),
            Tuple.Create(3, "Mounted")
        };

        /// <summary>
        /// ContentIndexState and Status each have a Units category of their own, and ActiveCopy is
        /// the only entry under ActivationState.
        /// </summary>
        public static readonly Tuple<int, string>[] DatabaseDAG =
        {
            Tuple.Create(1, "ActiveCopy"),
            Tuple.Create(2, "ActivationSuspended"),
            Tuple.Create(3, "CopyQueueLength"),
            Tuple.Create(4, "LogCopyQueueIncreasing"),
            Tuple.Create(5, "LogReplayQueueIncreasing"),
            Tuple.Create(6, "ReplayQueueLength"),
            Tuple.Create(7, "SinglePageRestore"),
            Tuple.Create(8, "ContentIndexState"),
            Tuple.Create(9, "Status")
        };

        /// <summary>
        /// With no explicit values, the members take 0, 1 and 2 in declaration order.
        /// </summary>
        public enum MethodTypes
        {
            WorkMethod,
            MetaMethod,
            O365Method
        };

        /// <summary>
        /// As in MethodTypes, the members take 0, 1 and 2 in declaration order.
        /// </summary>
        public enum ExchangeProductVersion
        {
            Exchange2010,
            Exchange2013,
            Exchange2016
        }
    }
}
