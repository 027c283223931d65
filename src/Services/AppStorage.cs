using Microsoft.Data.Sqlite;
using IntrastatInvoiceAssistant.Models;
using System.IO;
using System.Text.Json;

namespace IntrastatInvoiceAssistant.Services;


public sealed class AppStorage
{
    /// <summary>
    /// Shared by every JSON read and write in this class. Case-insensitive property matching lets
    /// legacy files and stored settings deserialize even when property casing differs. Indented
    /// output is what gets stored in app_settings.json and suppliers.match_terms_json.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Every other path is built from this root, so changing it moves the database, the legacy JSON
    /// files, the session folder and the official data folder together.
    /// </summary>
    public string RootPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelsaRia",
        "IntrastatInvoiceAssistant");

    /// <summary>
    /// Holds only the current session's files. CopyPdfIntoCurrentSession and ClearCurrentSession
    /// both delete every file found here, so nothing meant to persist belongs in this folder.
    /// </summary>
    public string CurrentFolder => Path.Combine(RootPath, "Current");
    public string DatabasePath => Path.Combine(RootPath, "intrastat-assistant.db");
    /// <summary>
    /// These five JSON paths are read only by MigrateLegacyJsonOnce. After the marker is set, no
    /// method here reads or writes them again.
    /// </summary>
    public string SettingsPath => Path.Combine(RootPath, "settings.json");
    public string LearnedCnPath => Path.Combine(RootPath, "learned-cn.json");
    public string IgnoredLinesPath => Path.Combine(RootPath, "ignored-lines.json");
    public string SupplierProfilesPath => Path.Combine(RootPath, "supplier-profiles.json");
    public string CnCatalogPath => Path.Combine(RootPath, "cn-catalog.json");
    public string OfficialDataFolder => Path.Combine(RootPath, "OfficialNSO");
    /// <summary>
    /// Delegates to OfficialCnExcelPathForYear with a fixed year. Callers that need another year's
    /// workbook must call that method directly; a year Y resolves to OfficialNSO/CN_Y_NSO.xlsx.
    /// </summary>
    public string OfficialCnExcelPath => OfficialCnExcelPathForYear(2026);
    public string OfficialCnExcelPathForYear(int year) => Path.Combine(OfficialDataFolder, $"CN_{year}_NSO.xlsx");
    public string OfficialXmlSchemaPath => Path.Combine(OfficialDataFolder, "Supp_Dec_BulkImports.xsd");
    public string OfficialUpdateInfoPath => Path.Combine(OfficialDataFolder, "update-info.json");

    /// <summary>
    /// The order matters. The folders must exist before SQLite can create the database file inside
    /// RootPath, and the schema must exist before the migration writes into its tables.
    /// </summary>
    public AppStorage()
    {
        Directory.CreateDirectory(RootPath);
        Directory.CreateDirectory(CurrentFolder);
        Directory.CreateDirectory(OfficialDataFolder);
        InitializeDatabase();
        MigrateLegacyJsonOnce();
    }

    /// <summary>
    /// Returns an open connection that the caller must dispose; each method here wraps it in a
    /// using. ReadWriteCreate creates the file on first use.
    /// </summary>
    private SqliteConnection Open()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        var db = new SqliteConnection(builder.ToString());
        db.Open();
        // foreign_keys, synchronous and busy_timeout are per-connection settings in SQLite, so
        // they are set on every connection opened here. Without foreign_keys=ON the ON DELETE
        // CASCADE clauses would not fire. busy_timeout makes a locked database wait up to 3000 ms
        // before the call fails.
        using var pragma = db.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=3000;";
        pragma.ExecuteNonQuery();
        return db;
    }

    /// <summary>
    /// Idempotent: every statement uses IF NOT EXISTS, so it runs safely on each start against a
    /// new or an existing database file.
    /// </summary>
    private void InitializeDatabase()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS app_meta (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS app_settings (
    id INTEGER PRIMARY KEY CHECK (id=1),
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS suppliers (
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL DEFAULT '',
    vat_country TEXT NOT NULL DEFAULT '',
    vat_number TEXT NOT NULL DEFAULT '',
    match_terms_json TEXT NOT NULL DEFAULT '[]',
    number_format_mode TEXT NOT NULL DEFAULT 'Auto',
    currency TEXT NOT NULL DEFAULT 'EUR',
    terms_of_delivery TEXT NOT NULL DEFAULT 'DAP',
    country_of_consignment TEXT NOT NULL DEFAULT '',
    nature_of_transaction TEXT NOT NULL DEFAULT '11',
    mode_of_transport TEXT NOT NULL DEFAULT '1',
    last_seen_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_suppliers_vat ON suppliers(vat_country, vat_number);
CREATE INDEX IF NOT EXISTS ix_suppliers_name ON suppliers(name);
CREATE TABLE IF NOT EXISTS supplier_invoice_patterns (
    id TEXT PRIMARY KEY,
    supplier_id TEXT NOT NULL,
    name TEXT NOT NULL DEFAULT 'Invoice layout',
    first_item_page INTEGER NOT NULL DEFAULT 1,
    first_item_top REAL NOT NULL DEFAULT -1,
    description_x REAL NOT NULL DEFAULT -1,
    origin_x REAL NOT NULL DEFAULT -1,
    quantity_x REAL NOT NULL DEFAULT -1,
    net_mass_x REAL NOT NULL DEFAULT -1,
    unit_price_x REAL NOT NULL DEFAULT -1,
    line_value_x REAL NOT NULL DEFAULT -1,
    origin_mode TEXT NOT NULL DEFAULT 'Read origin from invoice',
    same_origin TEXT NOT NULL DEFAULT '',
    number_format_mode TEXT NOT NULL DEFAULT 'Auto',
    sig_first_item_page INTEGER NOT NULL DEFAULT 1,
    sig_first_item_top REAL NOT NULL DEFAULT -1,
    sig_description_x REAL NOT NULL DEFAULT -1,
    sig_origin_x REAL NOT NULL DEFAULT -1,
    sig_quantity_x REAL NOT NULL DEFAULT -1,
    sig_net_mass_x REAL NOT NULL DEFAULT -1,
    sig_unit_price_x REAL NOT NULL DEFAULT -1,
    sig_line_value_x REAL NOT NULL DEFAULT -1,
    success_count INTEGER NOT NULL DEFAULT 0,
    last_used_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    FOREIGN KEY (supplier_id) REFERENCES suppliers(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ix_supplier_invoice_patterns_supplier ON supplier_invoice_patterns(supplier_id);
CREATE TABLE IF NOT EXISTS supplier_invoice_number_patterns (
    id TEXT PRIMARY KEY,
    supplier_id TEXT NOT NULL,
    anchor_text TEXT NOT NULL DEFAULT 'INVOICE',
    page INTEGER NOT NULL DEFAULT 1,
    anchor_left REAL NOT NULL DEFAULT -1,
    anchor_top REAL NOT NULL DEFAULT -1,
    number_left REAL NOT NULL DEFAULT -1,
    number_top REAL NOT NULL DEFAULT -1,
    number_mask TEXT NOT NULL DEFAULT '',
    success_count INTEGER NOT NULL DEFAULT 0,
    updated_at_utc TEXT NOT NULL,
    FOREIGN KEY (supplier_id) REFERENCES suppliers(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ix_supplier_invoice_numbers_supplier ON supplier_invoice_number_patterns(supplier_id);
CREATE TABLE IF NOT EXISTS learned_cn_mappings (
    supplier_key TEXT NOT NULL,
    item_key TEXT NOT NULL,
    original_item_text TEXT NOT NULL DEFAULT '',
    cn_year INTEGER NOT NULL,
    code TEXT NOT NULL,
    description TEXT NOT NULL DEFAULT '',
    semantic_key TEXT NOT NULL DEFAULT '',
    interpreted_as TEXT NOT NULL DEFAULT '',
    is_locked INTEGER NOT NULL DEFAULT 1,
    mapping_source TEXT NOT NULL DEFAULT 'UserApproved',
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    PRIMARY KEY (supplier_key, item_key, cn_year)
);
CREATE INDEX IF NOT EXISTS ix_cn_semantic ON learned_cn_mappings(semantic_key, cn_year);
CREATE TABLE IF NOT EXISTS cn_mapping_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    supplier_key TEXT NOT NULL,
    item_key TEXT NOT NULL,
    old_code TEXT NOT NULL DEFAULT '',
    new_code TEXT NOT NULL,
    changed_at TEXT NOT NULL,
    reason TEXT NOT NULL DEFAULT 'User remap'
);
CREATE TABLE IF NOT EXISTS ignored_line_rules (
    supplier_key TEXT NOT NULL,
    pattern_key TEXT NOT NULL,
    example_text TEXT NOT NULL DEFAULT '',
    updated_at TEXT NOT NULL,
    PRIMARY KEY (supplier_key, pattern_key)
);
CREATE TABLE IF NOT EXISTS cn_catalog (
    code TEXT NOT NULL,
    year INTEGER NOT NULL,
    description TEXT NOT NULL,
    supplementary_unit TEXT NOT NULL DEFAULT '',
    valid_to_date TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (code, year)
);
CREATE TABLE IF NOT EXISTS dictionary_aliases (
    alias_key TEXT PRIMARY KEY,
    alias TEXT NOT NULL,
    english_meaning TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
""";
        cmd.ExecuteNonQuery();
        // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so a database built with
        // an older learned_cn_mappings schema gains these two columns here. Their NOT NULL DEFAULT
        // clauses fill existing rows.
        EnsureColumn(db, "learned_cn_mappings", "mapping_source", "TEXT NOT NULL DEFAULT 'UserApproved'");
        EnsureColumn(db, "learned_cn_mappings", "original_item_text", "TEXT NOT NULL DEFAULT ''");
        // Created only after EnsureColumn has run, because an index on mapping_source would fail
        // on an older table that lacked the column.
        using var mapIndex = db.CreateCommand();
        mapIndex.CommandText = "CREATE INDEX IF NOT EXISTS ix_cn_mapping_source ON learned_cn_mappings(mapping_source, cn_year);";
        mapIndex.ExecuteNonQuery();
    }

    private static void EnsureColumn(SqliteConnection db, string table, string column, string definition)
    {
        using var info = db.CreateCommand();
        info.CommandText = $"PRAGMA table_info({table});";
        using var reader = info.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;
        }
        reader.Close();
        using var alter = db.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs from the constructor on every start, but returns at once after the marker has been
    /// stored. Each legacy file that exists is read with DeserializeFile and passed to the normal
    /// save method, so the same upsert and locking rules apply to migrated rows.
    /// </summary>
    private void MigrateLegacyJsonOnce()
    {
        using var db = Open();
        using var marker = db.CreateCommand();
        marker.CommandText = "SELECT value FROM app_meta WHERE key='legacy_json_migrated';";
        // The marker counts only when its value is the string "1". Any other value, or no row at
        // all, lets the migration run.
        if (marker.ExecuteScalar() is string value && value == "1") return;

        try
        {
            if (File.Exists(SettingsPath))
            {
                // A file that is missing, unreadable or malformed yields null or an empty list
                // through DeserializeFile. That step is skipped rather than failing the
                // constructor.
                var settings = DeserializeFile<AppSettings>(SettingsPath);
                if (settings is not null) SaveSettings(settings);
            }
            if (File.Exists(SupplierProfilesPath))
            {
                var suppliers = DeserializeFile<List<SupplierProfile>>(SupplierProfilesPath) ?? [];
                if (suppliers.Count > 0) SaveSupplierProfiles(suppliers);
            }
            if (File.Exists(LearnedCnPath))
            {
                var rows = DeserializeFile<List<LearnedCnMapping>>(LearnedCnPath) ?? [];
                // Legacy rows may lack timestamps. For example, a row with no CreatedAt but with
                // an UpdatedAt gets CreatedAt equal to UpdatedAt; a row with neither gets the
                // local current time. Every migrated mapping is forced locked, the same state
                // SaveLearnedMappings writes.
                foreach (var row in rows)
                {
                    if (row.CreatedAt == default) row.CreatedAt = row.UpdatedAt == default ? DateTime.Now : row.UpdatedAt;
                    row.IsLocked = true;
                }
                if (rows.Count > 0) SaveLearnedMappings(rows);
            }
            if (File.Exists(IgnoredLinesPath))
            {
                var rows = DeserializeFile<List<IgnoredLineRule>>(IgnoredLinesPath) ?? [];
                // SaveIgnoredLineRules clears the table before inserting, which is harmless here
                // because this runs against a table that has just been created or migrated.
                if (rows.Count > 0) SaveIgnoredLineRules(rows);
            }
            if (File.Exists(CnCatalogPath))
            {
                var rows = DeserializeFile<List<CnEntry>>(CnCatalogPath) ?? [];
                if (rows.Count > 0) SaveCnCatalog(rows);
            }
        }
        finally
        {
            // Keep JSON files as a read-only fallback/audit trail, but make SQLite authoritative.
            using var save = db.CreateCommand();
            // Sits in finally, so the marker is written even when a step above throws; that
            // exception still propagates out of the constructor after the marker is stored. The
            // next start therefore does not repeat the migration.
            save.CommandText = "INSERT INTO app_meta(key,value) VALUES('legacy_json_migrated','1') ON CONFLICT(key) DO UPDATE SET value='1';";
            save.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Swallows every read or parse failure and returns default (null here for the list and class
    /// types used), so callers treat a bad file the same as an empty one.
    /// </summary>
    private static T? DeserializeFile<T>(string path)
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions); }
        catch { return default; }
    }

    /// <summary>
    /// Returns fresh default settings when the row is missing, blank, unreadable or fails to
    /// deserialize, so callers never receive null.
    /// </summary>
    public AppSettings LoadSettings()
    {
        try
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT json FROM app_settings WHERE id=1;";
            if (cmd.ExecuteScalar() is string json && !string.IsNullOrWhiteSpace(json))
                return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void SaveSettings(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Upserts the single id=1 row. The same $json and $at parameters feed both the insert and
        // the update branch.
        cmd.CommandText = "INSERT INTO app_settings(id,json,updated_at) VALUES(1,$json,$at) ON CONFLICT(id) DO UPDATE SET json=$json,updated_at=$at;";
        cmd.Parameters.AddWithValue("$json", json);
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Starts a new session. It empties CurrentFolder and copies the chosen PDF in as invoice.pdf,
    /// then returns that path. CreateDirectory runs again because the folder may have been removed
    /// since the constructor ran.
    /// </summary>
    public string CopyPdfIntoCurrentSession(string sourcePdf)
    {
        Directory.CreateDirectory(CurrentFolder);

        // A file that cannot be deleted, for example because another process holds it open, is
        // left in place and the loop moves on. File.Copy with overwrite still replaces invoice.pdf
        // if its own delete failed.
        foreach (var file in Directory.EnumerateFiles(CurrentFolder))
        {
            try { File.Delete(file); }
            catch { }
        }

        var targetPdf = Path.Combine(CurrentFolder, "invoice.pdf");
        // Every session reuses the same file name, so PdfTextCache.Clear is called for that path
        // before the new copy is written.
        PdfTextCache.Clear(targetPdf);
        File.Copy(sourcePdf, targetPdf, overwrite: true);
        return targetPdf;
    }

    /// <summary>
    /// Does nothing when the folder is missing. Otherwise it calls PdfTextCache.Clear with null and
    /// deletes every file, ignoring any that fail to delete, just as CopyPdfIntoCurrentSession
    /// does.
    /// </summary>
    public void ClearCurrentSession()
    {
        if (!Directory.Exists(CurrentFolder)) return;

        PdfTextCache.Clear(null);
        foreach (var file in Directory.EnumerateFiles(CurrentFolder))
        {
            try { File.Delete(file); }
            catch { }
        }
    }

    /// <summary>
    /// Returns every learned mapping across all suppliers and years, most recently updated first.
    /// Timestamps go through ParseDate, so an unparseable value loads as the current local time. A
    /// blank mapping_source loads as "UserApproved", the same default the save path writes.
    /// </summary>
    public List<LearnedCnMapping> LoadLearnedMappings()
    {
        var result = new List<LearnedCnMapping>();
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
                            SELECT supplier_key,item_key,original_item_text,code,description,cn_year,updated_at,created_at,is_locked,semantic_key,interpreted_as,mapping_source
                            FROM learned_cn_mappings ORDER BY updated_at DESC;
                            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            result.Add(new LearnedCnMapping
            { SupplierKey = reader.GetString(0), ItemKey = reader.GetString(1), OriginalItemText = reader.GetString(2), Code = reader.GetString(3), Description = reader.GetString(4), CnYear = reader.GetInt32(5), UpdatedAt = ParseDate(reader.GetString(6)), CreatedAt = ParseDate(reader.GetString(7)), IsLocked = reader.GetInt32(8)!=0, SemanticKey=reader.GetString(9), InterpretedAs=reader.GetString(10), Source=string.IsNullOrWhiteSpace(reader.GetString(11))?"UserApproved":reader.GetString(11) });
        return result;
    }

    /// <summary>
    /// Upserts each mapping inside one transaction, keyed by supplier_key, item_key and cn_year. A
    /// locked row is never silently recoded unless allowExplicitRemap is true. Every row written
    /// ends with is_locked=1, so after one save a row is protected from later saves that carry a
    /// different code.
    /// </summary>
    public void SaveLearnedMappings(List<LearnedCnMapping> mappings, bool allowExplicitRemap = false)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        foreach (var mapping in mappings)
        {
            using var selectCmd = db.CreateCommand();
            selectCmd.Transaction = tx;
            selectCmd.CommandText = "SELECT code,is_locked FROM learned_cn_mappings WHERE supplier_key=$s AND item_key=$i AND cn_year=$y;";
            selectCmd.Parameters.AddWithValue("$s", mapping.SupplierKey);
            selectCmd.Parameters.AddWithValue("$i", mapping.ItemKey);
            selectCmd.Parameters.AddWithValue("$y", mapping.CnYear);
            using var reader = selectCmd.ExecuteReader();
            string? existingCode = null;
            bool existingLocked = false;
            // With no existing row, existingLocked stays false and the mapping is inserted. The
            // reader is closed before the upsert command runs on the same connection and
            // transaction.
            if (reader.Read()) { existingCode = reader.GetString(0); existingLocked = reader.GetInt32(1) != 0; }
            reader.Close();

            // Skips a mapping only when all three conditions hold. For example, stored code A
            // locked, incoming code B, allowExplicitRemap false: the row is skipped. Incoming code
            // A instead falls through and refreshes description, keys and updated_at. The
            // comparison is ordinal, so codes that differ only in case or spacing count as
            // different.
            if (existingLocked && !allowExplicitRemap && !string.Equals(existingCode, mapping.Code, StringComparison.Ordinal))
                continue;

            using var upsert = db.CreateCommand();
            upsert.Transaction = tx;
            // created_at is absent from the update list, so an existing row keeps its first
            // creation time. original_item_text is replaced only when the incoming text is
            // non-empty, so a later save without the raw item text does not erase it.
            upsert.CommandText = """
INSERT INTO learned_cn_mappings(supplier_key,item_key,original_item_text,cn_year,code,description,semantic_key,interpreted_as,is_locked,mapping_source,created_at,updated_at)
VALUES($s,$i,$original,$y,$c,$d,$semantic,$understood,1,$source,$created,$updated)
ON CONFLICT(supplier_key,item_key,cn_year) DO UPDATE SET
 code=excluded.code, original_item_text=CASE WHEN excluded.original_item_text='' THEN learned_cn_mappings.original_item_text ELSE excluded.original_item_text END,
 description=excluded.description, semantic_key=excluded.semantic_key,
 interpreted_as=excluded.interpreted_as, is_locked=1, mapping_source=excluded.mapping_source, updated_at=excluded.updated_at;
""";
            upsert.Parameters.AddWithValue("$s", mapping.SupplierKey);
            upsert.Parameters.AddWithValue("$i", mapping.ItemKey);
            upsert.Parameters.AddWithValue("$original", mapping.OriginalItemText ?? "");
            upsert.Parameters.AddWithValue("$y", mapping.CnYear);
            upsert.Parameters.AddWithValue("$c", mapping.Code);
            upsert.Parameters.AddWithValue("$d", mapping.Description ?? "");
            upsert.Parameters.AddWithValue("$semantic", mapping.SemanticKey ?? "");
            upsert.Parameters.AddWithValue("$understood", mapping.InterpretedAs ?? "");
            upsert.Parameters.AddWithValue("$source", string.IsNullOrWhiteSpace(mapping.Source) ? "UserApproved" : mapping.Source);
            // A missing CreatedAt or UpdatedAt falls back to local current time. Values are stored
            // in round-trip "O" format, which DeleteUnusedLearnedMappings compares through
            // julianday.
            upsert.Parameters.AddWithValue("$created", (mapping.CreatedAt == default ? DateTime.Now : mapping.CreatedAt).ToString("O"));
            upsert.Parameters.AddWithValue("$updated", (mapping.UpdatedAt == default ? DateTime.Now : mapping.UpdatedAt).ToString("O"));
            upsert.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Changes a locked mapping's code and records the old and new codes in cn_mapping_history,
    /// both in one transaction. The row is found by oldMapping's supplier, item and year;
    /// newMapping supplies only code, description, semantic key and interpretation. If no row
    /// matches, the UPDATE changes nothing but the history row is still committed.
    /// original_item_text and created_at are left as stored.
    /// </summary>
    public void ExplicitRemap(LearnedCnMapping oldMapping, LearnedCnMapping newMapping)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var history = db.CreateCommand())
        {
            history.Transaction = tx;
            history.CommandText = """
INSERT INTO cn_mapping_history(supplier_key,item_key,old_code,new_code,changed_at,reason)
VALUES($s,$i,$old,$new,$at,'User-approved remap');
""";
            history.Parameters.AddWithValue("$s", oldMapping.SupplierKey);
            history.Parameters.AddWithValue("$i", oldMapping.ItemKey);
            history.Parameters.AddWithValue("$old", oldMapping.Code);
            history.Parameters.AddWithValue("$new", newMapping.Code);
            history.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            history.ExecuteNonQuery();
        }
        using (var update = db.CreateCommand())
        {
            update.Transaction = tx;
            update.CommandText = """
UPDATE learned_cn_mappings SET code=$c,description=$d,semantic_key=$semantic,interpreted_as=$understood,is_locked=1,mapping_source='UserApproved',updated_at=$at
WHERE supplier_key=$s AND item_key=$i AND cn_year=$y;
""";
            update.Parameters.AddWithValue("$c", newMapping.Code);
            update.Parameters.AddWithValue("$d", newMapping.Description ?? "");
            update.Parameters.AddWithValue("$semantic", newMapping.SemanticKey ?? "");
            update.Parameters.AddWithValue("$understood", newMapping.InterpretedAs ?? "");
            update.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            update.Parameters.AddWithValue("$s", oldMapping.SupplierKey);
            update.Parameters.AddWithValue("$i", oldMapping.ItemKey);
            update.Parameters.AddWithValue("$y", oldMapping.CnYear);
            update.ExecuteNonQuery();
        }
        tx.Commit();
    }


    /// <summary>
    /// Removes one mapping for a single year together with its history. cn_mapping_history has no
    /// year column, so history for that supplier and item is deleted for every year, including
    /// years whose mappings remain.
    /// </summary>
    public void DeleteLearnedMapping(LearnedCnMapping mapping)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();

        using (var delete = db.CreateCommand())
        {
            delete.Transaction = tx;
            delete.CommandText = "DELETE FROM learned_cn_mappings WHERE supplier_key=$s AND item_key=$i AND cn_year=$y;";
            delete.Parameters.AddWithValue("$s", mapping.SupplierKey);
            delete.Parameters.AddWithValue("$i", mapping.ItemKey);
            delete.Parameters.AddWithValue("$y", mapping.CnYear);
            delete.ExecuteNonQuery();
        }

        using (var deleteHistory = db.CreateCommand())
        {
            deleteHistory.Transaction = tx;
            deleteHistory.CommandText = "DELETE FROM cn_mapping_history WHERE supplier_key=$s AND item_key=$i;";
            deleteHistory.Parameters.AddWithValue("$s", mapping.SupplierKey);
            deleteHistory.Parameters.AddWithValue("$i", mapping.ItemKey);
            deleteHistory.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Removes mappings whose updated_at is older than the cutoff and returns how many were
    /// removed; the history rows deleted afterwards are not counted. TouchLearnedMappingUsage
    /// refreshes updated_at, so mappings still in use survive this sweep.
    /// </summary>
    public int DeleteUnusedLearnedMappings(DateTime cutoff)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();

        int removed;
        using (var delete = db.CreateCommand())
        {
            delete.Transaction = tx;
            delete.CommandText = """
DELETE FROM learned_cn_mappings
WHERE julianday(updated_at) < julianday($cutoff);
""";
            // Both sides go through julianday, so the ISO "O" strings are compared as points in
            // time rather than as text.
            delete.Parameters.AddWithValue("$cutoff", cutoff.ToString("O"));
            removed = delete.ExecuteNonQuery();
        }

        using (var clean = db.CreateCommand())
        {
            clean.Transaction = tx;
            // Drops history older than the cutoff, plus any history whose supplier and item no
            // longer have a mapping in any year. This second rule also removes rows orphaned by
            // earlier deletes.
            clean.CommandText = """
DELETE FROM cn_mapping_history
WHERE julianday(changed_at) < julianday($cutoff)
   OR NOT EXISTS (
       SELECT 1 FROM learned_cn_mappings m
       WHERE m.supplier_key=cn_mapping_history.supplier_key
         AND m.item_key=cn_mapping_history.item_key
   );
""";
            clean.Parameters.AddWithValue("$cutoff", cutoff.ToString("O"));
            clean.ExecuteNonQuery();
        }

        tx.Commit();
        return removed;
    }

    /// <summary>
    /// Sets only updated_at, to the caller's time. That value decides the age check in
    /// DeleteUnusedLearnedMappings and the ordering of LoadLearnedMappings. A mapping with no
    /// stored row changes nothing.
    /// </summary>
    public void TouchLearnedMappingUsage(LearnedCnMapping mapping, DateTime usedAt)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
UPDATE learned_cn_mappings SET updated_at=$at
WHERE supplier_key=$s AND item_key=$i AND cn_year=$y;
""";
        cmd.Parameters.AddWithValue("$at", usedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$s", mapping.SupplierKey);
        cmd.Parameters.AddWithValue("$i", mapping.ItemKey);
        cmd.Parameters.AddWithValue("$y", mapping.CnYear);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Empties both mapping tables with two statements in one command text, without an explicit
    /// transaction.
    /// </summary>
    public void DeleteAllLearnedMappings()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "DELETE FROM learned_cn_mappings; DELETE FROM cn_mapping_history;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns every ignored-line rule for all suppliers, newest first, with dates parsed through
    /// ParseDate.
    /// </summary>
    public List<IgnoredLineRule> LoadIgnoredLineRules()
    {
        var rows = new List<IgnoredLineRule>();
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT supplier_key,pattern_key,example_text,updated_at FROM ignored_line_rules ORDER BY updated_at DESC;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            rows.Add(new IgnoredLineRule { SupplierKey = reader.GetString(0), PatternKey = reader.GetString(1), ExampleText = reader.GetString(2), UpdatedAt = ParseDate(reader.GetString(3)) });
        return rows;
    }

    /// <summary>
    /// Replaces the whole rule set: the table is emptied and the given list inserted in one
    /// transaction. An empty list therefore clears all rules. Two rules with the same supplier and
    /// pattern key break the primary key; the insert throws and the uncommitted transaction is
    /// rolled back, leaving the previous rules.
    /// </summary>
    public void SaveIgnoredLineRules(List<IgnoredLineRule> rules)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var delete = db.CreateCommand()) { delete.Transaction = tx; delete.CommandText = "DELETE FROM ignored_line_rules;"; delete.ExecuteNonQuery(); }
        foreach (var rule in rules)
        {
            using var insert = db.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = "INSERT INTO ignored_line_rules(supplier_key,pattern_key,example_text,updated_at) VALUES($s,$p,$e,$u);";
            insert.Parameters.AddWithValue("$s", rule.SupplierKey);
            insert.Parameters.AddWithValue("$p", rule.PatternKey);
            insert.Parameters.AddWithValue("$e", rule.ExampleText ?? "");
            insert.Parameters.AddWithValue("$u", rule.UpdatedAt.ToString("O"));
            insert.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Loads every supplier sorted by name, ignoring case. match_terms_json is parsed back into a
    /// list, and a JSON null becomes an empty list.
    /// </summary>
    public List<SupplierProfile> LoadSupplierProfiles()
    {
        var rows = new List<SupplierProfile>();
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
SELECT id,name,vat_country,vat_number,match_terms_json,last_seen_utc,number_format_mode,currency,terms_of_delivery,country_of_consignment,nature_of_transaction,mode_of_transport
FROM suppliers ORDER BY name COLLATE NOCASE;
""";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            rows.Add(new SupplierProfile
            {
                Id = reader.GetString(0), Name = reader.GetString(1), VatCountry = reader.GetString(2), VatNumber = reader.GetString(3),
                MatchTerms = JsonSerializer.Deserialize<List<string>>(reader.GetString(4), JsonOptions) ?? [], LastSeenUtc = ParseDate(reader.GetString(5)),
                NumberFormatMode = reader.GetString(6), Currency = reader.GetString(7), TermsOfDelivery = reader.GetString(8),
                CountryOfConsignment = reader.GetString(9), NatureOfTransaction = reader.GetString(10), ModeOfTransport = reader.GetString(11)
            });
        return rows;
    }

    /// <summary>
    /// Upserts each profile by Id in one transaction. Profiles missing from the list are not
    /// removed; only DeleteSupplierProfile removes a supplier.
    /// </summary>
    public void SaveSupplierProfiles(List<SupplierProfile> profiles)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        foreach (var profile in profiles)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
INSERT INTO suppliers(id,name,vat_country,vat_number,match_terms_json,last_seen_utc,number_format_mode,currency,terms_of_delivery,country_of_consignment,nature_of_transaction,mode_of_transport)
VALUES($id,$name,$vc,$vn,$terms,$last,$fmt,$cur,$delivery,$consign,$nature,$transport)
ON CONFLICT(id) DO UPDATE SET name=$name,vat_country=$vc,vat_number=$vn,match_terms_json=$terms,last_seen_utc=$last,number_format_mode=$fmt,currency=$cur,terms_of_delivery=$delivery,country_of_consignment=$consign,nature_of_transaction=$nature,mode_of_transport=$transport;
""";
            cmd.Parameters.AddWithValue("$id", profile.Id);
            cmd.Parameters.AddWithValue("$name", profile.Name ?? "");
            cmd.Parameters.AddWithValue("$vc", profile.VatCountry ?? "");
            cmd.Parameters.AddWithValue("$vn", profile.VatNumber ?? "");
            // Match terms are stored as a JSON array string, and a null list is stored as "[]".
            cmd.Parameters.AddWithValue("$terms", JsonSerializer.Serialize(profile.MatchTerms ?? [], JsonOptions));
            cmd.Parameters.AddWithValue("$last", profile.LastSeenUtc.ToString("O"));
            // Null fields are replaced with these defaults before binding. The NOT NULL columns
            // would otherwise reject a null value.
            cmd.Parameters.AddWithValue("$fmt", profile.NumberFormatMode ?? "Auto detect");
            cmd.Parameters.AddWithValue("$cur", profile.Currency ?? "EUR");
            cmd.Parameters.AddWithValue("$delivery", profile.TermsOfDelivery ?? "DAP");
            cmd.Parameters.AddWithValue("$consign", profile.CountryOfConsignment ?? "");
            cmd.Parameters.AddWithValue("$nature", profile.NatureOfTransaction ?? "11");
            cmd.Parameters.AddWithValue("$transport", profile.ModeOfTransport ?? "1");
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// With foreign_keys=ON from Open, deleting a supplier cascades to its rows in
    /// supplier_invoice_patterns and supplier_invoice_number_patterns. Learned mappings are keyed
    /// by supplier_key text with no foreign key, so they remain.
    /// </summary>
    public void DeleteSupplierProfile(string supplierId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "DELETE FROM suppliers WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", supplierId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts locked mappings whose supplier_key equals the normalized VAT number or the normalized
    /// name. Empty keys are dropped and duplicates merged; with no usable key it returns 0 without
    /// opening the database.
    /// </summary>
    public int CountLockedMappingsForSupplier(SupplierProfile profile)
    {
        var keys = new[] { NormalizeKey(profile.VatNumber), NormalizeKey(profile.Name) }.Where(x => x.Length > 0).Distinct().ToList();
        if (keys.Count == 0) return 0;
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Builds one placeholder per key. For example, with both keys non-empty and different, the
        // clause reads IN ($k0,$k1); with an empty VAT number, only IN ($k0).
        cmd.CommandText = "SELECT COUNT(*) FROM learned_cn_mappings WHERE is_locked=1 AND supplier_key IN (" + string.Join(',', keys.Select((_, i) => "$k" + i)) + ");";
        for (int i = 0; i < keys.Count; i++) cmd.Parameters.AddWithValue("$k" + i, keys[i]);
        // COUNT(*) always returns one integer row; Convert handles the boxed long it comes back
        // as.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// Returns the supplier's saved layouts, most successful first, with ties broken by most recent
    /// use. A blank supplier id returns an empty list without opening the database.
    /// </summary>
    public List<SupplierInvoicePattern> LoadSupplierInvoicePatterns(string supplierId)
    {
        var rows = new List<SupplierInvoicePattern>();
        if (string.IsNullOrWhiteSpace(supplierId)) return rows;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
SELECT id,supplier_id,name,
 first_item_page,first_item_top,description_x,origin_x,quantity_x,net_mass_x,unit_price_x,line_value_x,origin_mode,same_origin,number_format_mode,
 sig_first_item_page,sig_first_item_top,sig_description_x,sig_origin_x,sig_quantity_x,sig_net_mass_x,sig_unit_price_x,sig_line_value_x,
 success_count,last_used_utc,updated_at_utc
FROM supplier_invoice_patterns WHERE supplier_id=$supplier ORDER BY success_count DESC,last_used_utc DESC;
""";
        cmd.Parameters.AddWithValue("$supplier", supplierId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Columns 3 to 13 hold the extraction layout, returned enabled. Columns 14 to 21 hold
            // a second set of positions, read into signature below.
            var layout = new InvoiceLayoutProfile
            {
                IsEnabled = true,
                FirstItemPage = reader.GetInt32(3),
                FirstItemTop = reader.GetDouble(4),
                DescriptionX = reader.GetDouble(5),
                OriginX = reader.GetDouble(6),
                QuantityX = reader.GetDouble(7),
                NetMassX = reader.GetDouble(8),
                UnitPriceX = reader.GetDouble(9),
                LineValueX = reader.GetDouble(10),
                OriginMode = reader.GetString(11),
                SameOrigin = reader.GetString(12),
                NumberFormatMode = reader.GetString(13)
            };
            // The signature set has no origin or number-format columns, so those properties keep
            // their InvoiceLayoutProfile defaults.
            var signature = new InvoiceLayoutProfile
            {
                IsEnabled = true,
                FirstItemPage = reader.GetInt32(14),
                FirstItemTop = reader.GetDouble(15),
                DescriptionX = reader.GetDouble(16),
                OriginX = reader.GetDouble(17),
                QuantityX = reader.GetDouble(18),
                NetMassX = reader.GetDouble(19),
                UnitPriceX = reader.GetDouble(20),
                LineValueX = reader.GetDouble(21)
            };
            // DetectionSignature is set only when the signature's HasDescription reports true;
            // otherwise it is null. SaveSupplierInvoicePattern writes defaults when given a null
            // signature, so a save and reload yields null again only if those defaults fail
            // HasDescription.
            rows.Add(new SupplierInvoicePattern
            {
                Id = reader.GetString(0),
                SupplierId = reader.GetString(1),
                Name = reader.GetString(2),
                Layout = layout,
                DetectionSignature = signature.HasDescription ? signature : null,
                SuccessCount = reader.GetInt32(22),
                LastUsedUtc = ParseDate(reader.GetString(23)),
                UpdatedAtUtc = ParseDate(reader.GetString(24))
            });
        }
        return rows;
    }

    /// <summary>
    /// Silently does nothing for a null pattern, a blank supplier id, or a layout whose
    /// HasDescription is false. Otherwise it upserts by pattern Id. The supplier id must already
    /// exist in suppliers, or the foreign key rejects the insert.
    /// </summary>
    public void SaveSupplierInvoicePattern(SupplierInvoicePattern pattern)
    {
        if (pattern is null || string.IsNullOrWhiteSpace(pattern.SupplierId) || !pattern.Layout.HasDescription)
            return;
        var layout = pattern.Layout;
        // A missing signature is stored as a default InvoiceLayoutProfile's values rather than as
        // NULLs, which the NOT NULL columns would refuse.
        var signature = pattern.DetectionSignature ?? new InvoiceLayoutProfile();
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
INSERT INTO supplier_invoice_patterns(
 id,supplier_id,name,first_item_page,first_item_top,description_x,origin_x,quantity_x,net_mass_x,unit_price_x,line_value_x,origin_mode,same_origin,number_format_mode,
 sig_first_item_page,sig_first_item_top,sig_description_x,sig_origin_x,sig_quantity_x,sig_net_mass_x,sig_unit_price_x,sig_line_value_x,
 success_count,last_used_utc,updated_at_utc)
VALUES($id,$supplier,$name,$page,$top,$desc,$origin,$qty,$mass,$price,$value,$originMode,$sameOrigin,$numberMode,
 $sigPage,$sigTop,$sigDesc,$sigOrigin,$sigQty,$sigMass,$sigPrice,$sigValue,$success,$last,$updated)
ON CONFLICT(id) DO UPDATE SET
 name=$name,first_item_page=$page,first_item_top=$top,description_x=$desc,origin_x=$origin,quantity_x=$qty,net_mass_x=$mass,unit_price_x=$price,line_value_x=$value,
 origin_mode=$originMode,same_origin=$sameOrigin,number_format_mode=$numberMode,
 sig_first_item_page=$sigPage,sig_first_item_top=$sigTop,sig_description_x=$sigDesc,sig_origin_x=$sigOrigin,sig_quantity_x=$sigQty,sig_net_mass_x=$sigMass,sig_unit_price_x=$sigPrice,sig_line_value_x=$sigValue,
 success_count=$success,last_used_utc=$last,updated_at_utc=$updated;
""";
        cmd.Parameters.AddWithValue("$id", pattern.Id);
        cmd.Parameters.AddWithValue("$supplier", pattern.SupplierId);
        cmd.Parameters.AddWithValue("$name", pattern.Name ?? "Invoice layout");
        cmd.Parameters.AddWithValue("$page", layout.FirstItemPage);
        cmd.Parameters.AddWithValue("$top", layout.FirstItemTop);
        cmd.Parameters.AddWithValue("$desc", layout.DescriptionX);
        cmd.Parameters.AddWithValue("$origin", layout.OriginX);
        cmd.Parameters.AddWithValue("$qty", layout.QuantityX);
        cmd.Parameters.AddWithValue("$mass", layout.NetMassX);
        cmd.Parameters.AddWithValue("$price", layout.UnitPriceX);
        cmd.Parameters.AddWithValue("$value", layout.LineValueX);
        cmd.Parameters.AddWithValue("$originMode", layout.OriginMode ?? "Read origin from invoice");
        cmd.Parameters.AddWithValue("$sameOrigin", layout.SameOrigin ?? "");
        cmd.Parameters.AddWithValue("$numberMode", layout.NumberFormatMode ?? "Auto detect");
        cmd.Parameters.AddWithValue("$sigPage", signature.FirstItemPage);
        cmd.Parameters.AddWithValue("$sigTop", signature.FirstItemTop);
        cmd.Parameters.AddWithValue("$sigDesc", signature.DescriptionX);
        cmd.Parameters.AddWithValue("$sigOrigin", signature.OriginX);
        cmd.Parameters.AddWithValue("$sigQty", signature.QuantityX);
        cmd.Parameters.AddWithValue("$sigMass", signature.NetMassX);
        cmd.Parameters.AddWithValue("$sigPrice", signature.UnitPriceX);
        cmd.Parameters.AddWithValue("$sigValue", signature.LineValueX);
        // Clamps the count at zero, so a negative SuccessCount is stored as 0.
        cmd.Parameters.AddWithValue("$success", Math.Max(0, pattern.SuccessCount));
        cmd.Parameters.AddWithValue("$last", pattern.LastUsedUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$updated", pattern.UpdatedAtUtc.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes one layout by id; an unknown id changes nothing.
    /// </summary>
    public void DeleteSupplierInvoicePattern(string patternId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "DELETE FROM supplier_invoice_patterns WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", patternId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Same selection and ordering rules as LoadSupplierInvoicePatterns, except ties are broken by
    /// updated_at_utc, the only timestamp this table has.
    /// </summary>
    public List<SupplierInvoiceNumberPattern> LoadSupplierInvoiceNumberPatterns(string supplierId)
    {
        var rows = new List<SupplierInvoiceNumberPattern>();
        if (string.IsNullOrWhiteSpace(supplierId)) return rows;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
SELECT id,supplier_id,anchor_text,page,anchor_left,anchor_top,number_left,number_top,number_mask,success_count,updated_at_utc
FROM supplier_invoice_number_patterns WHERE supplier_id=$supplier ORDER BY success_count DESC,updated_at_utc DESC;
""";
        cmd.Parameters.AddWithValue("$supplier", supplierId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new SupplierInvoiceNumberPattern
            {
                Id = reader.GetString(0),
                SupplierId = reader.GetString(1),
                AnchorText = reader.GetString(2),
                Page = reader.GetInt32(3),
                AnchorLeft = reader.GetDouble(4),
                AnchorTop = reader.GetDouble(5),
                NumberLeft = reader.GetDouble(6),
                NumberTop = reader.GetDouble(7),
                NumberMask = reader.GetString(8),
                SuccessCount = reader.GetInt32(9),
                UpdatedAtUtc = ParseDate(reader.GetString(10))
            });
        }
        return rows;
    }

    /// <summary>
    /// Requires a supplier id and a non-blank NumberMask; otherwise nothing is saved. Page is
    /// clamped to at least 1, so Page 0 is stored as 1. A negative SuccessCount is stored as 0.
    /// </summary>
    public void SaveSupplierInvoiceNumberPattern(SupplierInvoiceNumberPattern pattern)
    {
        if (pattern is null || string.IsNullOrWhiteSpace(pattern.SupplierId) || string.IsNullOrWhiteSpace(pattern.NumberMask)) return;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
INSERT INTO supplier_invoice_number_patterns(
 id,supplier_id,anchor_text,page,anchor_left,anchor_top,number_left,number_top,number_mask,success_count,updated_at_utc)
VALUES($id,$supplier,$anchor,$page,$anchorLeft,$anchorTop,$numberLeft,$numberTop,$mask,$success,$updated)
ON CONFLICT(id) DO UPDATE SET
 anchor_text=$anchor,page=$page,anchor_left=$anchorLeft,anchor_top=$anchorTop,number_left=$numberLeft,number_top=$numberTop,
 number_mask=$mask,success_count=$success,updated_at_utc=$updated;
""";
        cmd.Parameters.AddWithValue("$id", pattern.Id);
        cmd.Parameters.AddWithValue("$supplier", pattern.SupplierId);
        cmd.Parameters.AddWithValue("$anchor", pattern.AnchorText ?? "");
        cmd.Parameters.AddWithValue("$page", Math.Max(1, pattern.Page));
        cmd.Parameters.AddWithValue("$anchorLeft", pattern.AnchorLeft);
        cmd.Parameters.AddWithValue("$anchorTop", pattern.AnchorTop);
        cmd.Parameters.AddWithValue("$numberLeft", pattern.NumberLeft);
        cmd.Parameters.AddWithValue("$numberTop", pattern.NumberTop);
        cmd.Parameters.AddWithValue("$mask", pattern.NumberMask ?? "");
        cmd.Parameters.AddWithValue("$success", Math.Max(0, pattern.SuccessCount));
        cmd.Parameters.AddWithValue("$updated", pattern.UpdatedAtUtc.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns every catalog entry for all years, sorted by code.
    /// </summary>
    public List<CnEntry> LoadCnCatalog()
    {
        var entries = new List<CnEntry>();
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT code,description,year,supplementary_unit,valid_to_date FROM cn_catalog ORDER BY code;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            entries.Add(new CnEntry { Code = reader.GetString(0), Description = reader.GetString(1), Year = reader.GetInt32(2), SupplementaryUnit = reader.GetString(3), ValidToDate = reader.GetString(4) });
        return entries;
    }

    /// <summary>
    /// Merges entries into the catalog: new (code, year) pairs are inserted and existing ones have
    /// their text fields updated. Pairs not in the list stay.
    /// </summary>
    public void SaveCnCatalog(List<CnEntry> entries)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO cn_catalog(code,year,description,supplementary_unit,valid_to_date) VALUES($c,$y,$d,$s,$v)
ON CONFLICT(code,year) DO UPDATE SET description=$d,supplementary_unit=$s,valid_to_date=$v;
""";
        // One prepared command is reused for every entry, and only parameter values change per
        // row. The whole batch commits once, which keeps large catalog loads fast.
        var c = cmd.Parameters.Add("$c", SqliteType.Text);
        var y = cmd.Parameters.Add("$y", SqliteType.Integer);
        var d = cmd.Parameters.Add("$d", SqliteType.Text);
        var s = cmd.Parameters.Add("$s", SqliteType.Text);
        var v = cmd.Parameters.Add("$v", SqliteType.Text);
        cmd.Prepare();
        foreach (var entry in entries)
        {
            c.Value = entry.Code; y.Value = entry.Year; d.Value = entry.Description ?? ""; s.Value = entry.SupplementaryUnit ?? ""; v.Value = entry.ValidToDate ?? "";
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }


    /// <summary>
    /// Swaps the whole catalog in one transaction. A duplicate (code, year) in the list makes the
    /// plain INSERT throw before Commit, so the transaction is rolled back and the old catalog is
    /// kept.
    /// </summary>
    public void ReplaceCnCatalog(List<CnEntry> entries)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var clear = db.CreateCommand())
        {
            clear.Transaction = tx;
            clear.CommandText = "DELETE FROM cn_catalog;";
            clear.ExecuteNonQuery();
        }
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO cn_catalog(code,year,description,supplementary_unit,valid_to_date) VALUES($c,$y,$d,$s,$v);";
        var c = cmd.Parameters.Add("$c", SqliteType.Text);
        var y = cmd.Parameters.Add("$y", SqliteType.Integer);
        var d = cmd.Parameters.Add("$d", SqliteType.Text);
        var s = cmd.Parameters.Add("$s", SqliteType.Text);
        var v = cmd.Parameters.Add("$v", SqliteType.Text);
        cmd.Prepare();
        foreach (var entry in entries)
        {
            c.Value = entry.Code; y.Value = entry.Year; d.Value = entry.Description ?? ""; s.Value = entry.SupplementaryUnit ?? ""; v.Value = entry.ValidToDate ?? "";
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Empties the catalog for all years, without a transaction.
    /// </summary>
    public void ClearCnCatalog()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "DELETE FROM cn_catalog;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns "" both for a blank key and for a key with no row, so callers cannot tell a missing
    /// entry from an empty stored value.
    /// </summary>
    public string GetMeta(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "";
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_meta WHERE key=$key LIMIT 1;";
        cmd.Parameters.AddWithValue("$key", key);
        return cmd.ExecuteScalar() as string ?? "";
    }

    /// <summary>
    /// Ignores a blank key. A null value is stored as "", which GetMeta returns the same as a
    /// missing key.
    /// </summary>
    public void SetMeta(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "INSERT INTO app_meta(key,value) VALUES($key,$value)\nON CONFLICT(key) DO UPDATE SET value=$value;";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value ?? "");
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns all aliases in alias order, ignoring case. alias_key is not loaded.
    /// </summary>
    public List<DictionaryAlias> LoadDictionaryAliases()
    {
        var rows = new List<DictionaryAlias>();
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT alias,english_meaning,updated_at FROM dictionary_aliases ORDER BY alias COLLATE NOCASE;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows.Add(new DictionaryAlias { Alias = reader.GetString(0), EnglishMeaning = reader.GetString(1), UpdatedAt = ParseDate(reader.GetString(2)) });
        return rows;
    }

    /// <summary>
    /// Upserts by the normalized alias, so two spellings that NormalizeKey maps to the same key
    /// share one row, and the later save replaces the displayed alias and meaning. Blank input on
    /// either side is ignored.
    /// </summary>
    public void SaveDictionaryAlias(string alias, string englishMeaning)
    {
        if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(englishMeaning)) return;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "INSERT INTO dictionary_aliases(alias_key,alias,english_meaning,updated_at) VALUES($k,$a,$e,$u)\nON CONFLICT(alias_key) DO UPDATE SET alias=$a,english_meaning=$e,updated_at=$u;";
        cmd.Parameters.AddWithValue("$k", NormalizeKey(alias));
        cmd.Parameters.AddWithValue("$a", alias.Trim());
        cmd.Parameters.AddWithValue("$e", englishMeaning.Trim());
        cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }
    
    /// <summary>
    /// RoundtripKind keeps the Kind encoded by the "O" strings written here: a trailing Z parses as
    /// Utc and an offset parses as Local. Any unparseable text falls back to the current local
    /// time, so such rows look recently updated.
    /// </summary>
    private static DateTime ParseDate(string value) => DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : DateTime.Now;
    /// <summary>
    /// Joins the tokens from GroceryProductInterpreter.Tokenize with single spaces and uppercases
    /// the result with invariant rules. Null or whitespace input gives "".
    /// </summary>
    private static string NormalizeKey(string value) => string.IsNullOrWhiteSpace(value)?"":string.Join(" ", GroceryProductInterpreter.Tokenize(value)).ToUpperInvariant();
}
