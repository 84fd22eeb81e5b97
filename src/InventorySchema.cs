/*
 * Declares the inventory database as an ordered list of SQL statements exposed through the
 * overridden Statements property. Every table statement uses create table if not exists, and the
 * only insert is guarded by not exists, so running the whole list against an existing database
 * leaves it unchanged. Tables link through integer id columns, such as ComputerId in
 * ComputerScans, Agents and RemoteCommandComputers. CollectionComputers is keyed by the pair of
 * collection and computer, so a computer appears at most once per collection. Settings and
 * Variables are keyed by name, so each name holds one value. ComputerScans has a column for every
 * property ComputerScan reads, plus UserName, which UpdateUser writes.
 */
using System.Collections.Generic;
using QuabeNix.Data;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// The inventory's tables and the default scan profile, created when missing at every start.
    /// Dates are stored as sortable text, Timestamp columns as UTC FILETIME numbers, and an id of
    /// 0 means none.
    /// </summary>
    internal sealed class InventorySchema : DatabaseSchema
    {
        /// <summary>
        /// Order matters: the ScanProfiles insert must come after the statement that creates that
        /// table. The insert's condition matches any row whose IsDefault is non-zero, so a rerun
        /// adds nothing once such a profile exists, and the new profile leaves ScanTimeoutMinutes
        /// null, which makes ActualScanTimeout fall back to the performance setting. Because
        /// existing tables are left as they are, a column added to a create statement never reaches
        /// a database that already has the table. No foreign keys are declared, so the database
        /// itself does not remove dependent rows.
        /// </summary>
        protected override IEnumerable<string> Statements => new[]
        {
            "create table if not exists Settings (Name text primary key, Value text)",
            "create table if not exists Credentials (CredentialsId integer primary key, UserName text, Password text, IsDefault integer not null default 0, UsesLaps integer not null default 0)",
            @"create table if not exists Computers (ComputerId integer primary key, Name text not null, HostName text, IPAddress text, MACAddress text, Subnet text,
                HeartbeatDate text, IsOnline integer not null default 0, OnlineSince text, ScanUserId integer, AddedFrom text, AllowScan integer not null default 1,
                OSName text, OSVersion text, OSArchitecture integer not null default 0, ComputerScanId integer, RequiresDotNet integer not null default 0, Container text)",
            @"create table if not exists ComputerScans (ComputerScanId integer primary key, ComputerId integer not null, ScanProfileId integer, Source text,
                Created text not null, Started text, Finished text, Stage text, StagePercent integer not null default 0, InstallingDotNet integer not null default 0,
                PriorityTimestamp text, IsAgentScan integer not null default 0, OverrideInstallDotNet integer not null default 0, Error text, UserName text, IPAddress text)",
            "create table if not exists ScanProfiles (ScanProfileId integer primary key, Name text, IsDefault integer not null default 0, ScanTimeoutMinutes integer, ScheduleTriggers text)",
            "insert into ScanProfiles (Name, IsDefault) select 'Default', 1 where not exists (select 1 from ScanProfiles where IsDefault)",
            "create table if not exists ScanProfileCollections (ScanProfileId integer not null, CollectionId integer not null)",
            "create table if not exists Scanners (ScannerId integer primary key, ScanProfileId integer not null, Name text not null)",
            @"create table if not exists Collections (CollectionId integer primary key, Name text not null, Path text not null, Type text not null default 'Static',
                FilterColumn text, FilterComparison text, FilterValue text, Container text, ComputerCount integer not null default 0)",
            "create table if not exists CollectionComputers (CollectionId integer not null, ComputerId integer not null, IsMember integer not null default 0, Timestamp integer not null default 0, primary key (CollectionId, ComputerId))",
            "create table if not exists CollectionComputersRefresh (CollectionComputersRefreshId integer primary key, CollectionId integer not null, ComputerId integer not null, Timestamp integer not null)",
            @"create table if not exists Agents (AgentId integer primary key, ComputerId integer not null, Status text not null default 'None', PublicKey blob,
                LastContact text, AllowPublicKeyUpdateUntil text, IsUninstalled integer not null default 0)",
            "create table if not exists AgentMessages (AgentMessageId integer primary key, AgentId integer not null, Message text not null, Created text not null)",
            @"create table if not exists NetworkDiscoveries (NetworkDiscoveryId integer primary key, Status text not null default 'Queued', UseSubnet integer not null default 0,
                Subnet text, IPRangeFrom text, IPRangeTo text, ScanUserId integer, Total integer not null default 0, Excluded integer not null default 0,
                Completed integer not null default 0, Found integer not null default 0, Finished text)",
            "create table if not exists NetworkDiscoveryFilters (NetworkDiscoveryFilterId integer primary key, Pattern text not null)",
            @"create table if not exists RemoteCommands (RemoteCommandId integer primary key, CredentialsId integer, Mode text not null default 'CommandPrompt',
                Command text not null, SuccessCodes text, WakeOnLan integer not null default 0, TimeoutSeconds integer not null default 600)",
            @"create table if not exists RemoteCommandComputers (RemoteCommandComputerId integer primary key, RemoteCommandId integer not null, ComputerId integer not null,
                IsSuccessful integer, Output text, ReturnCode integer, Error text, Finished text)",
            "create table if not exists AutoReportDefinitions (AutoReportDefinitionId integer primary key, Name text, ScheduleTriggers text, LastRunDate text, RunNow integer not null default 0)",
            "create table if not exists ADContainers (ADContainerId integer primary key, Path text not null, SyncIntervalMinutes integer not null default 60, LastSync text)",
            "create table if not exists Variables (Name text primary key, Value text)",
            "create table if not exists ConsoleUsers (Sid text primary key, Name text)",
            "create table if not exists Stats (StatsId integer primary key, Category text, Timestamp text, Name text, Version text, Architecture integer, Count integer)",
            "create table if not exists FileDetails (FilePath text primary key, Size integer, LastWriteTime text, Refreshed text, IsMissing integer not null default 0)"
        };
    }
}
