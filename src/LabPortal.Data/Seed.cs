/*
 * Brings a database up to the schema and seed rows the portal needs, on SQLite or SQL Server, and
 * is written so the steps can be run again against a database that is already current. EnsureAsync
 * is the entry point. It first adds the tracking columns, then runs a provider-specific pass:
 * SQLite may drop and recreate the whole file, while SQL Server gets guarded column adds, relaxed
 * nullability and a per-host unique index. It then seeds hosts only into an empty Hosts table,
 * creates the auth, settings and audit tables, adds the admin user row, and saves once at the end.
 * IsMissingRequiredColumn lets callers recognize query failures caused by the columns
 * EnsureRequiredColumnsAsync adds.
 */
using System.Data;
using LabPortal.Core;
using Microsoft.EntityFrameworkCore;

namespace LabPortal.Data;

public static class Seed
{
    /// <summary>
    /// Host names seeded, one enabled row each, only when the database is SQL Server and the Hosts
    /// table has no rows at all.
    /// </summary>
    public static readonly string[] ProductionHosts = ["SRV-HV-SBOX1", "SRV-HV-SBOX2", "SRV-HV-SBOX3"];

    /// <summary>
    /// localHostname is used only when the provider is not SQL Server, for the single local host
    /// row. adminSam may be null or whitespace, in which case no user row is added. Schema work
    /// runs before any query or insert so the entity queries below find the columns and tables they
    /// map to.
    /// </summary>
    public static async Task EnsureAsync(LabPortalDbContext db, string localHostname, string? adminSam = null, CancellationToken ct = default)
    {
        // On SQLite this runs before EnsureSqliteAsync, so on a stale file its column adds may
        // fail silently or land in a file that is then deleted. EnsureSqliteAsync re-issues the
        // same adds afterwards, so the end state does not depend on this first pass.
        await EnsureRequiredColumnsAsync(db, ct);

        // Anything that is not SQLite takes the SQL Server inventory path here, while the host
        // seed and the table helpers test IsSqlServer instead. The two checks only agree when the
        // provider is one of these two.
        if (db.Database.IsSqlite())
        {
            await EnsureSqliteAsync(db, ct);
        }
        else
        {
            await EnsureSqlServerInventoryColumnsAsync(db, ct);
        }

        // Seeding happens only when Hosts is completely empty, so an existing roster is never
        // topped up or corrected. Removing one seeded host leaves it gone, but removing all of
        // them causes the full set to be re-added on the next call.
        if (!await db.Hosts.AnyAsync(ct))
        {
            if (db.Database.IsSqlServer())
            {
                // Production host roster, created enabled and out of maintenance. Runtime path:
                // D:\VMs with D:\Golden for goldens.
                foreach (var hostname in ProductionHosts)
                {
                    // These rows leave DefaultVmPath, DefaultVhdPath, LastHeartbeatUtc and
                    // FreeMemoryMb unset, unlike the local row below.
                    db.Hosts.Add(new Host
                    {
                        Hostname = hostname,
                        Enabled = true,
                        Maintenance = false,
                        SwitchName = "LAN",
                        VmRootPath = @"D:\VMs",
                        GoldenRootPath = @"D:\Golden"
                    });
                }
            }
            else
            {
                // Single local host for non-SQL Server databases, named by the caller. The golden
                // root sits under the application's base directory, the heartbeat is stamped at
                // seed time, and free memory is the fixed figure 32768 MB rather than a measured
                // value.
                db.Hosts.Add(new Host
                {
                    Hostname = localHostname,
                    Enabled = true,
                    Maintenance = false,
                    SwitchName = "LAN",
                    VmRootPath = @"C:\Users\Public\Documents\Hyper-V\Virtual Hard Disks",
                    GoldenRootPath = Path.Combine(AppContext.BaseDirectory, "local-golden"),
                    DefaultVmPath = @"C:\ProgramData\Microsoft\Windows\Hyper-V",
                    DefaultVhdPath = @"C:\Users\Public\Documents\Hyper-V\Virtual Hard Disks",
                    LastHeartbeatUtc = DateTime.UtcNow,
                    FreeMemoryMb = 32768
                });
            }
        }

        // Auth tables. EnsureCreatedAsync would add them automatically, but only on a brand-new database
        // — the Green DB persists across deploys and would keep its old schema. Create them explicitly
        // instead, so the very first login (PortalUsers) and the portal-settings / audit work have a
        // table to write to on an already-existing database.
        await EnsurePortalUsersTableAsync(db, ct);
        await EnsurePortalSettingsTableAsync(db, ct);
        // Each table helper is idempotent on its own, so their order here only matters in that all
        // three finish before SaveChangesAsync adds the PortalUsers row.
        await EnsureAuditLogTableAsync(db, ct);

        // Bootstrap the configured user as a PortalUsers row (not blocking auth — that reads AD — but
        // the seed exists so promoting/demoting via the Users page works against a known row).
        if (!string.IsNullOrWhiteSpace(adminSam)
            && !await db.PortalUsers.AnyAsync(u => u.SamAccountName.ToLower() == adminSam.ToLower(), ct))
        {
            // The existence check lowercases both sides, so a stored "LabAdmin" blocks adding
            // "labadmin", while the new row keeps adminSam exactly as given. If a matching row
            // already exists with IsAdmin false, it is left as it is and not promoted.
            db.PortalUsers.Add(new PortalUser { SamAccountName = adminSam, IsAdmin = true });
        }

        // One save commits both the host seed and the admin row. The DDL above was executed
        // directly against the database and is not part of this save.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Column names that IsMissingRequiredColumn looks for in error messages. They match the
    /// columns EnsureRequiredColumnsAsync adds, so a column added there needs adding here to be
    /// recognized.
    /// </summary>
    public static readonly string[] RequiredColumnNames =
    [
        "BootTimeUtc", "MissingSinceUtc", "DecomAtUtc", "RemovedAtUtc", "DiskPresent", "RemovedReason"
    ];

    /// <summary>
    /// Returns true only when a single message in the exception chain contains both a
    /// missing-column phrase and one of RequiredColumnNames, compared case-insensitively as
    /// substrings. For example, "Invalid column name 'DecomAtUtc'." gives true, while "no such
    /// column: Notes" gives false. Any column whose name contains a listed name would also match.
    /// </summary>
    public static bool IsMissingRequiredColumn(Exception ex)
    {
        // Walks InnerException as well, so a provider error wrapped inside another exception is
        // still found.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            string msg = e.Message ?? "";
            // The first two phrases are the usual SQL Server and SQLite wording for an unknown
            // column. The third is broader and relies on the name check below to narrow it.
            if (msg.Contains("Invalid column", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("no such column", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("does not exist", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string col in RequiredColumnNames)
                {
                    if (msg.Contains(col, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Older entry point that does exactly the same work as EnsureRequiredColumnsAsync.
    /// </summary>
    public static Task EnsureBootTimeColumnsAsync(LabPortalDbContext db, CancellationToken ct = default)
        => EnsureRequiredColumnsAsync(db, ct);

    /// <summary>
    /// Adds the BootTimeUtc column to Hosts and the inventory tracking columns to VirtualMachines.
    /// On SQLite each plain ALTER is attempted and any error is discarded, since an existing column
    /// or a missing table both throw. On SQL Server each statement carries its own existence guard,
    /// and a failure propagates to the caller.
    /// </summary>
    public static async Task EnsureRequiredColumnsAsync(LabPortalDbContext db, CancellationToken ct = default)
    {
        if (db.Database.IsSqlite())
        {
            // SQLite stores the DateTime values as TEXT and the bool as INTEGER, matching the SQL
            // Server DATETIME2 and BIT types below.
            string[] sqliteAlters =
            [
                "ALTER TABLE Hosts ADD COLUMN BootTimeUtc TEXT",
                "ALTER TABLE VirtualMachines ADD COLUMN BootTimeUtc TEXT",
                "ALTER TABLE VirtualMachines ADD COLUMN MissingSinceUtc TEXT",
                "ALTER TABLE VirtualMachines ADD COLUMN DecomAtUtc TEXT",
                "ALTER TABLE VirtualMachines ADD COLUMN RemovedAtUtc TEXT",
                "ALTER TABLE VirtualMachines ADD COLUMN DiskPresent INTEGER",
                "ALTER TABLE VirtualMachines ADD COLUMN RemovedReason TEXT",
            ];
            foreach (string sql in sqliteAlters)
            {
                try { await db.Database.ExecuteSqlRawAsync(sql, ct); }
                catch { }
            }
            // Returning here keeps the SQL Server batch, whose T-SQL SQLite cannot parse, from
            // running.
            return;
        }

        // The first statement is spelled out because it targets Hosts, while VmAlter only builds
        // statements for VirtualMachines. Each entry does nothing when its table is absent or the
        // column already exists.
        string[] alters =
        [
            "IF OBJECT_ID(N'dbo.Hosts', N'U') IS NOT NULL\n" +
            "AND NOT EXISTS (\n" +
            "    SELECT 1 FROM sys.columns\n" +
            "    WHERE object_id = OBJECT_ID(N'dbo.Hosts') AND name = N'BootTimeUtc')\n" +
            "ALTER TABLE dbo.Hosts ADD BootTimeUtc DATETIME2 NULL;",
            VmAlter("BootTimeUtc", "DATETIME2 NULL"),
            VmAlter("MissingSinceUtc", "DATETIME2 NULL"),
            VmAlter("DecomAtUtc", "DATETIME2 NULL"),
            VmAlter("RemovedAtUtc", "DATETIME2 NULL"),
            VmAlter("DiskPresent", "BIT NULL"),
            VmAlter("RemovedReason", "NVARCHAR(500) NULL"),
        ];

        // Commands are run on the context's own connection, so it must be open before
        // CreateCommand's commands execute.
        var connection = db.Database.GetDbConnection();
        // Records whether this method opened the connection, so it only closes what it opened and
        // leaves a caller's already-open connection open.
        bool openedHere = connection.State != ConnectionState.Open;
        if (openedHere)
        {
            await db.Database.OpenConnectionAsync(ct);
        }
        try
        {
            foreach (string sql in alters)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                // Each statement gets up to 60 seconds before the command times out and throws.
                command.CommandTimeout = 60;
                await command.ExecuteNonQueryAsync(ct);
            }
        }
        finally
        {
            // Runs even when a statement throws, so a connection opened here is not left open
            // after a failure.
            if (openedHere)
            {
                await db.Database.CloseConnectionAsync();
            }
        }
    }

    /// <summary>
    /// Builds a guarded column add for dbo.VirtualMachines: it runs only when the table exists and
    /// the column is absent, so re-runs are no-ops.
    /// </summary>
    private static string VmAlter(string column, string sqlType)
        => "IF OBJECT_ID(N'dbo.VirtualMachines', N'U') IS NOT NULL\n" +
           "AND NOT EXISTS (\n" +
           "    SELECT 1 FROM sys.columns\n" +
           "    WHERE object_id = OBJECT_ID(N'dbo.VirtualMachines') AND name = N'" + column + "')\n" +
           "ALTER TABLE dbo.VirtualMachines ADD " + column + " " + sqlType + ";";

    /// <summary>
    /// Makes a SQLite database match the current model. A file missing the newer VirtualMachines
    /// schema is deleted and rebuilt from the model, after which the newer columns are added one by
    /// one with errors ignored.
    /// </summary>
    private static async Task EnsureSqliteAsync(LabPortalDbContext db, CancellationToken ct)
    {
        // Inventory-tracking migration on SQLite landed *with* the new entities (VirtualMachines /
        // Hosts / IpReservations), so a pre-existing labportal.db in the deployment folder lacks
        // those tables entirely — EnsureCreatedAsync no-ops on a non-empty schema. Probe the
        // existing DB for the OwnerEmail column on VirtualMachines; if absent, drop+recreate.
        bool staleSqlite = false;
        try
        {
            // LIMIT 0 returns no rows, but the statement still fails to prepare if the table or
            // the column is missing, which makes it a cheap probe.
            await db.Database.ExecuteSqlRawAsync("SELECT OwnerEmail FROM VirtualMachines LIMIT 0", ct);
        }
        catch
        {
            // Any failure of the probe counts as stale, and the whole database file is then
            // deleted, taking every existing row with it.
            staleSqlite = true;
        }
        if (staleSqlite)
        {
            await db.Database.EnsureDeletedAsync(ct);
        }
        // On a file that passed the probe this does nothing, because tables already exist. After a
        // delete it builds every table from the current model, so the ALTERs below then fail as
        // duplicates and are ignored.
        await db.Database.EnsureCreatedAsync(ct);
        // Add columns not in the original Sqlite schema and not added by EnsureCreatedAsync
        // (disk inventory, boot/discovery columns).
        string[] sqlAlters =
        [
            "ALTER TABLE Hosts ADD COLUMN VolumesJson TEXT",
            "ALTER TABLE Hosts ADD COLUMN DiskWarning TEXT",
            "ALTER TABLE Hosts ADD COLUMN DiskAlertSentUtc TEXT",
            "ALTER TABLE Hosts ADD COLUMN DiskAlertSignature TEXT",
            "ALTER TABLE Hosts ADD COLUMN BootTimeUtc TEXT",
            // Inventory-tracking columns added later.
            "ALTER TABLE VirtualMachines ADD COLUMN BootTimeUtc TEXT",
            "ALTER TABLE VirtualMachines ADD COLUMN MissingSinceUtc TEXT",
            "ALTER TABLE VirtualMachines ADD COLUMN DecomAtUtc TEXT",
            "ALTER TABLE VirtualMachines ADD COLUMN RemovedAtUtc TEXT",
            "ALTER TABLE VirtualMachines ADD COLUMN DiskPresent INTEGER",
            "ALTER TABLE VirtualMachines ADD COLUMN RemovedReason TEXT",
        ];
        // SQLite has no "add column if missing" form, so each ALTER runs in its own try block, and
        // a duplicate-column error on one does not stop the rest.
        foreach (string sql in sqlAlters)
        {
            try { await db.Database.ExecuteSqlRawAsync(sql, ct); }
            catch { }
        }
    }

    /// <summary>
    /// Three phases run in order, each through TrySqlAsync so a failure is swallowed: per-column
    /// adds, then loosening NOT NULL on RequestId, ExpirationDate and ComputerName, then replacing
    /// single-column uniqueness on VmName or ComputerName with a unique (HostId, VmName) index. The
    /// last batch drops any such UQ constraints and the two old indexes before creating the new
    /// one. Statements in a batch take effect as they run, so if rows already repeat a VmName on
    /// one host, the create fails after the drops, leaving no uniqueness index. COL_LENGTH is also
    /// NULL when the table is absent, so an ALTER then runs, fails and is ignored.
    /// </summary>
    private static async Task EnsureSqlServerInventoryColumnsAsync(LabPortalDbContext db, CancellationToken ct)
    {
        foreach (string sql in new[]
        {
            // Hosts — detail columns added for the host-info popovers and the inventory tracking
            // columns (boot time, disk usage, alert dedup state).
            "IF COL_LENGTH('dbo.Hosts', 'DefaultVmPath') IS NULL ALTER TABLE dbo.Hosts ADD DefaultVmPath NVARCHAR(512) NULL;",
            "IF COL_LENGTH('dbo.Hosts', 'DefaultVhdPath') IS NULL ALTER TABLE dbo.Hosts ADD DefaultVhdPath NVARCHAR(512) NULL;",
            "IF COL_LENGTH('dbo.Hosts', 'VolumesJson') IS NULL ALTER TABLE dbo.Hosts ADD VolumesJson NVARCHAR(MAX) NULL;",
            "IF COL_LENGTH('dbo.Hosts', 'DiskWarning') IS NULL ALTER TABLE dbo.Hosts ADD DiskWarning NVARCHAR(1000) NULL;",
            "IF COL_LENGTH('dbo.Hosts', 'DiskAlertSentUtc') IS NULL ALTER TABLE dbo.Hosts ADD DiskAlertSentUtc DATETIME2 NULL;",
            "IF COL_LENGTH('dbo.Hosts', 'DiskAlertSignature') IS NULL ALTER TABLE dbo.Hosts ADD DiskAlertSignature NVARCHAR(500) NULL;",
            "IF COL_LENGTH('dbo.Hosts', 'BootTimeUtc') IS NULL ALTER TABLE dbo.Hosts ADD BootTimeUtc DATETIME2 NULL;",

            // VirtualMachines — full inventory schema. IF COL_LENGTH IS NULL guards make all of these
            // idempotent no-ops on a freshly EnsureCreatedAsync'd database.
            "IF COL_LENGTH('dbo.VirtualMachines', 'Notes') IS NULL ALTER TABLE dbo.VirtualMachines ADD Notes NVARCHAR(MAX) NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'OwnerEmail') IS NULL ALTER TABLE dbo.VirtualMachines ADD OwnerEmail NVARCHAR(256) NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'Description') IS NULL ALTER TABLE dbo.VirtualMachines ADD Description NVARCHAR(1000) NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'Generation') IS NULL ALTER TABLE dbo.VirtualMachines ADD Generation INT NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'ProcessorCount') IS NULL ALTER TABLE dbo.VirtualMachines ADD ProcessorCount INT NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'MemoryStartupMb') IS NULL ALTER TABLE dbo.VirtualMachines ADD MemoryStartupMb INT NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'MemoryAssignedMb') IS NULL ALTER TABLE dbo.VirtualMachines ADD MemoryAssignedMb INT NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'DynamicMemory') IS NULL ALTER TABLE dbo.VirtualMachines ADD DynamicMemory BIT NOT NULL CONSTRAINT DF_Vm_DynMem DEFAULT (0);",
            "IF COL_LENGTH('dbo.VirtualMachines', 'ConfigurationLocation') IS NULL ALTER TABLE dbo.VirtualMachines ADD ConfigurationLocation NVARCHAR(512) NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'SnapshotFileLocation') IS NULL ALTER TABLE dbo.VirtualMachines ADD SnapshotFileLocation NVARCHAR(512) NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'DisksJson') IS NULL ALTER TABLE dbo.VirtualMachines ADD DisksJson NVARCHAR(MAX) NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'NicsJson') IS NULL ALTER TABLE dbo.VirtualMachines ADD NicsJson NVARCHAR(MAX) NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'AutomaticStartAction') IS NULL ALTER TABLE dbo.VirtualMachines ADD AutomaticStartAction NVARCHAR(64) NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'AutomaticStopAction') IS NULL ALTER TABLE dbo.VirtualMachines ADD AutomaticStopAction NVARCHAR(64) NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'ConfigInDefault') IS NULL ALTER TABLE dbo.VirtualMachines ADD ConfigInDefault BIT NOT NULL CONSTRAINT DF_Vm_CfgDef DEFAULT (1);",
            "IF COL_LENGTH('dbo.VirtualMachines', 'DisksInDefault') IS NULL ALTER TABLE dbo.VirtualMachines ADD DisksInDefault BIT NOT NULL CONSTRAINT DF_Vm_DiskDef DEFAULT (1);",
            "IF COL_LENGTH('dbo.VirtualMachines', 'NotesValid') IS NULL ALTER TABLE dbo.VirtualMachines ADD NotesValid BIT NOT NULL CONSTRAINT DF_Vm_NotesOk DEFAULT (0);",
            "IF COL_LENGTH('dbo.VirtualMachines', 'PathWarning') IS NULL ALTER TABLE dbo.VirtualMachines ADD PathWarning NVARCHAR(1000) NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'LastSeenUtc') IS NULL ALTER TABLE dbo.VirtualMachines ADD LastSeenUtc DATETIME2 NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'BootTimeUtc') IS NULL ALTER TABLE dbo.VirtualMachines ADD BootTimeUtc DATETIME2 NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'MissingFromHost') IS NULL ALTER TABLE dbo.VirtualMachines ADD MissingFromHost BIT NOT NULL CONSTRAINT DF_Vm_Missing DEFAULT (0);",
            "IF COL_LENGTH('dbo.VirtualMachines', 'ExpiryNoticeSentUtc') IS NULL ALTER TABLE dbo.VirtualMachines ADD ExpiryNoticeSentUtc DATETIME2 NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'ExpiryNoticeForDate') IS NULL ALTER TABLE dbo.VirtualMachines ADD ExpiryNoticeForDate DATE NULL;",
            // Inventory tracking columns (missing → soft-removed → decom → record removed).
            "IF COL_LENGTH('dbo.VirtualMachines', 'MissingSinceUtc') IS NULL ALTER TABLE dbo.VirtualMachines ADD MissingSinceUtc DATETIME2 NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'DecomAtUtc') IS NULL ALTER TABLE dbo.VirtualMachines ADD DecomAtUtc DATETIME2 NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'RemovedAtUtc') IS NULL ALTER TABLE dbo.VirtualMachines ADD RemovedAtUtc DATETIME2 NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'DiskPresent') IS NULL ALTER TABLE dbo.VirtualMachines ADD DiskPresent BIT NULL;",
            "IF COL_LENGTH('dbo.VirtualMachines', 'RemovedReason') IS NULL ALTER TABLE dbo.VirtualMachines ADD RemovedReason NVARCHAR(500) NULL;",
        })
        {
            // Sent one at a time so an error in one statement does not keep the rest from running.
            await TrySqlAsync(db, sql, ct);
        }

        // EF-created legacy columns are NOT NULL with no default; making them nullable avoids the
        // "Cannot insert the value NULL into column 'RequestId'" when the agent projects a row.
        await TrySqlAsync(db, """
            IF OBJECT_ID(N'dbo.VirtualMachines', N'U') IS NOT NULL
            BEGIN
              IF EXISTS (
                  SELECT 1 FROM sys.columns
                  WHERE object_id = OBJECT_ID(N'dbo.VirtualMachines') AND name = N'RequestId' AND is_nullable = 0)
                  ALTER TABLE dbo.VirtualMachines ALTER COLUMN RequestId INT NULL;

              IF EXISTS (
                  SELECT 1 FROM sys.columns
                  WHERE object_id = OBJECT_ID(N'dbo.VirtualMachines') AND name = N'ExpirationDate' AND is_nullable = 0)
                  ALTER TABLE dbo.VirtualMachines ALTER COLUMN ExpirationDate DATE NULL;

              IF EXISTS (
                  SELECT 1 FROM sys.columns
                  WHERE object_id = OBJECT_ID(N'dbo.VirtualMachines') AND name = N'ComputerName')
                  ALTER TABLE dbo.VirtualMachines ALTER COLUMN ComputerName NVARCHAR(64) NULL;
            END
            """, ct);

        // Dedup within a host only — the same image can be legitimately deployed twice across
        // hosts, but one host can't run two with the same name.
        await TrySqlAsync(db, """
            IF OBJECT_ID(N'dbo.VirtualMachines', N'U') IS NOT NULL
            BEGIN
                DECLARE @uq sysname;

                SELECT TOP 1 @uq = kc.name
                FROM sys.key_constraints kc
                JOIN sys.index_columns ic ON ic.object_id = kc.parent_object_id AND ic.index_id = kc.unique_index_id AND ic.key_ordinal = 1
                JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id AND c.name = N'VmName'
                WHERE kc.parent_object_id = OBJECT_ID(N'dbo.VirtualMachines') AND kc.[type] = 'UQ'
                  AND (SELECT COUNT(*) FROM sys.index_columns x WHERE x.object_id = ic.object_id AND x.index_id = ic.index_id) = 1;
                IF @uq IS NOT NULL
                    EXEC(N'ALTER TABLE dbo.VirtualMachines DROP CONSTRAINT [' + @uq + N']');

                SET @uq = NULL;
                SELECT TOP 1 @uq = kc.name
                FROM sys.key_constraints kc
                JOIN sys.index_columns ic ON ic.object_id = kc.parent_object_id AND ic.index_id = kc.unique_index_id AND ic.key_ordinal = 1
                JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id AND c.name = N'ComputerName'
                WHERE kc.parent_object_id = OBJECT_ID(N'dbo.VirtualMachines') AND kc.[type] = 'UQ'
                  AND (SELECT COUNT(*) FROM sys.index_columns x WHERE x.object_id = ic.object_id AND x.index_id = ic.index_id) = 1;
                IF @uq IS NOT NULL
                    EXEC(N'ALTER TABLE dbo.VirtualMachines DROP CONSTRAINT [' + @uq + N']');

                IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.VirtualMachines') AND name = N'IX_VirtualMachines_ComputerName')
                    DROP INDEX IX_VirtualMachines_ComputerName ON dbo.VirtualMachines;
                IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.VirtualMachines') AND name = N'IX_VirtualMachines_VmName')
                    DROP INDEX IX_VirtualMachines_VmName ON dbo.VirtualMachines;

                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.VirtualMachines') AND name = N'IX_VirtualMachines_HostId_VmName')
                    CREATE UNIQUE INDEX IX_VirtualMachines_HostId_VmName ON dbo.VirtualMachines (HostId, VmName);
            END
            """, ct);
    }

    /// <summary>Creates dbo.PortalUsers if missing. Idempotent.</summary>
    private static async Task EnsurePortalUsersTableAsync(LabPortalDbContext db, CancellationToken ct)
    {
        // The SQL Server form goes through TrySqlAsync and swallows errors. The other form runs
        // directly, so an error there reaches EnsureAsync. CREATE TABLE IF NOT EXISTS makes it a
        // no-op when the table is present. SamAccountName is the key, so each account has at most
        // one row, and SQLite's default text comparison treats names differing only in case as
        // distinct keys.
        if (db.Database.IsSqlServer())
        {
            await TrySqlAsync(db, """
                IF OBJECT_ID(N'dbo.PortalUsers', N'U') IS NULL
                BEGIN
                CREATE TABLE dbo.PortalUsers (
                    SamAccountName NVARCHAR(64) NOT NULL PRIMARY KEY,
                    IsAdmin        BIT          NOT NULL CONSTRAINT DF_PortalUsers_Admin DEFAULT (0)
                );
                END
                """, ct);
            return;
        }

        // Any provider other than SQL Server gets this SQLite syntax.
        await db.Database.ExecuteSqlRawAsync(
            "CREATE TABLE IF NOT EXISTS PortalUsers (\n" +
            "    SamAccountName TEXT NOT NULL PRIMARY KEY,\n" +
            "    IsAdmin INTEGER NOT NULL DEFAULT 0\n" +
            ");", ct);
    }

    /// <summary>Creates dbo.PortalSettings (the single-row logos/behavior settings table) if missing.</summary>
    private static async Task EnsurePortalSettingsTableAsync(LabPortalDbContext db, CancellationToken ct)
    {
        // Id is a plain key with no identity, so whoever writes the row supplies the Id.
        // UpdatedUtc has no default and must be set on every insert.
        if (db.Database.IsSqlServer())
        {
            await TrySqlAsync(db, """
                IF OBJECT_ID(N'dbo.PortalSettings', N'U') IS NULL
                BEGIN
                CREATE TABLE dbo.PortalSettings (
                    Id         INT            NOT NULL PRIMARY KEY,
                    Payload    NVARCHAR(MAX)  NOT NULL,
                    UpdatedUtc DATETIME2      NOT NULL,
                    UpdatedBy  NVARCHAR(64)   NULL
                );
                END
                """, ct);
            return;
        }

        // Dates are stored as TEXT here. The table keeps the same column names as the SQL Server
        // form, so one entity mapping serves both.
        await db.Database.ExecuteSqlRawAsync(
            "CREATE TABLE IF NOT EXISTS PortalSettings (\n" +
            "    Id INTEGER NOT NULL PRIMARY KEY,\n" +
            "    Payload TEXT NOT NULL,\n" +
            "    UpdatedUtc TEXT NOT NULL,\n" +
            "    UpdatedBy TEXT NULL\n" +
            ");", ct);
    }

    /// <summary>Creates dbo.AuditLog (append-only activity log) if missing.</summary>
    private static async Task EnsureAuditLogTableAsync(LabPortalDbContext db, CancellationToken ct)
    {
        // On SQL Server, AtUtc defaults to SYSUTCDATETIME() and Id is an identity. On SQLite, Id
        // comes from AUTOINCREMENT but AtUtc has no default, so inserts there must set it.
        if (db.Database.IsSqlServer())
        {
            await TrySqlAsync(db, """
                IF OBJECT_ID(N'dbo.AuditLog', N'U') IS NULL
                BEGIN
                CREATE TABLE dbo.AuditLog (
                    Id          BIGINT IDENTITY PRIMARY KEY,
                    AtUtc       DATETIME2      NOT NULL CONSTRAINT DF_Audit_At DEFAULT (SYSUTCDATETIME()),
                    Actor       NVARCHAR(64)   NOT NULL,
                    Action      NVARCHAR(64)   NOT NULL,
                    ObjectType  NVARCHAR(32)   NOT NULL,
                    ObjectId    NVARCHAR(64)   NOT NULL,
                    Details     NVARCHAR(2000) NULL
                );
                END
                """, ct);
            // Returning keeps the SQLite statement below from running on SQL Server.
            return;
        }

        await db.Database.ExecuteSqlRawAsync(
            "CREATE TABLE IF NOT EXISTS AuditLog (\n" +
            "    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\n" +
            "    AtUtc TEXT NOT NULL,\n" +
            "    Actor TEXT NOT NULL,\n" +
            "    Action TEXT NOT NULL,\n" +
            "    ObjectType TEXT NOT NULL,\n" +
            "    ObjectId TEXT NOT NULL,\n" +
            "    Details TEXT NULL\n" +
            ");", ct);
    }

    /// <summary>
    /// Runs one raw statement and discards any exception it throws, so callers cannot tell whether
    /// it ran or failed.
    /// </summary>
    private static async Task TrySqlAsync(LabPortalDbContext db, string sql, CancellationToken ct)
    {
        try
        {
            await db.Database.ExecuteSqlRawAsync(sql, ct);
        }
        catch
        {
            // Column may already exist, or the table itself may not (EnsureCreated is the source of truth).
        }
    }
}
