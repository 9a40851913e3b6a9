/*
 * Creates or upgrades the SQLite schema in one pass over a single connection. Initialize registers
 * the Dapper type handlers and opens the connection. It then issues CREATE TABLE IF NOT EXISTS for
 * each table and one index, and finally tries ALTER TABLE ADD COLUMN for columns that older
 * databases lack. Every statement runs through ExecuteSql as a separate command with no
 * transaction, so a failing CREATE leaves the earlier tables in place and stops the method.
 * Running it again on an existing file only repeats no-op CREATEs, ignored ALTER errors and one
 * UPDATE.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Dapper;

namespace NovelistAI.Data;

/// <summary>
/// Holds only a connection string, and each Initialize call opens and disposes its own connection,
/// so nothing stays open between calls.
/// </summary>
public class DatabaseInitializer
{
    private readonly string _connectionString;

    public DatabaseInitializer(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Order matters: tables exist before the ALTERs that patch them, and the ReferenceMemoryReady
    /// ALTER comes before the UPDATE that reads that column. The UPDATE has no try, so it would
    /// throw out of Initialize if the column were missing.
    /// </summary>
    public void Initialize()
    {
        // 注册类型处理器
        SqlMapper.AddTypeHandler(new DapperGuidHandler());
        // Dapper keeps type handlers in static state, so these apply to every Dapper call in the
        // process, not only this connection, and list values become JSON text.
        SqlMapper.AddTypeHandler(new StringListTypeHandler());
        SqlMapper.AddTypeHandler(new GuidListTypeHandler());
        // With Microsoft.Data.Sqlite's default mode, opening creates a missing database file but
        // not its folder.
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // 创建项目表
        ExecuteSql(connection, @"
            CREATE TABLE IF NOT EXISTS Projects (
                Id TEXT PRIMARY KEY,
                Title TEXT NOT NULL,
                Author TEXT,
                Description TEXT,
                Genre INTEGER,
                Length INTEGER,
                Mode INTEGER,
                Status INTEGER,
                TargetWordCount INTEGER,
                TargetChapterCount INTEGER,
                WordsPerChapter INTEGER,
                CurrentWordCount INTEGER,
                CurrentChapterCount INTEGER,
                CreatedAt TEXT,
                UpdatedAt TEXT,
                CompletedAt TEXT,
                WorldViewId TEXT,
                StylePresetId TEXT,
                WritingPrompt TEXT,
                ContinuationContext TEXT,
                ReferenceSourcePath TEXT,
                ReferenceMemoryReady INTEGER DEFAULT 0,
                HumanizationLevel INTEGER DEFAULT 0
            );");

        // 创建章节表
        ExecuteSql(connection, @"
            CREATE TABLE IF NOT EXISTS Chapters (
                Id TEXT PRIMARY KEY,
                ProjectId TEXT NOT NULL,
                [Order] INTEGER,
                Title TEXT,
                Synopsis TEXT,
                Content TEXT,
                Status INTEGER,
                WordCount INTEGER,
                Notes TEXT,
                CreatedAt TEXT,
                UpdatedAt TEXT,
                PlotNodeId TEXT,
                FOREIGN KEY (ProjectId) REFERENCES Projects(Id)
            );");

        // 创建角色表
        ExecuteSql(connection, @"
            CREATE TABLE IF NOT EXISTS Characters (
                Id TEXT PRIMARY KEY,
                ProjectId TEXT NOT NULL,
                Name TEXT NOT NULL,
                Role INTEGER,
                Gender TEXT,
                Age INTEGER,
                Identity TEXT,
                Appearance TEXT,
                Personality TEXT,
                MbtiType TEXT,
                PersonalityTags TEXT,
                Background TEXT,
                Motivation TEXT,
                Goal TEXT,
                Abilities TEXT,
                Arc TEXT,
                DialogueStyle TEXT,
                Catchphrase TEXT,
                Color TEXT,
                CreatedAt TEXT,
                FOREIGN KEY (ProjectId) REFERENCES Projects(Id)
            );");

        // 创建角色关系表
        ExecuteSql(connection, @"
            CREATE TABLE IF NOT EXISTS CharacterRelations (
                Id TEXT PRIMARY KEY,
                ProjectId TEXT NOT NULL,
                SourceCharacterId TEXT NOT NULL,
                TargetCharacterId TEXT NOT NULL,
                Type INTEGER,
                Strength INTEGER,
                Description TEXT,
                IsBidirectional INTEGER,
                IsFlashback INTEGER,
                RevealedInChapter INTEGER,
                CreatedAt TEXT
            );");

        // 创建剧情节点表
        ExecuteSql(connection, @"
            CREATE TABLE IF NOT EXISTS PlotNodes (
                Id TEXT PRIMARY KEY,
                ProjectId TEXT NOT NULL,
                ParentId TEXT,
                Type INTEGER,
                Title TEXT,
                Summary TEXT,
                [Order] INTEGER,
                StartChapter INTEGER,
                EndChapter INTEGER,
                TargetWordCount INTEGER,
                InvolvedCharacters TEXT,
                SceneSetting TEXT,
                ConflictType TEXT,
                EmotionalTone TEXT,
                IsForeshadowing INTEGER,
                ForeshadowingResolvedById TEXT,
                IsResolved INTEGER,
                CreatedAt TEXT
            );");

        // 创建伏笔表
        ExecuteSql(connection, @"
            CREATE TABLE IF NOT EXISTS Foreshadowings (
                Id TEXT PRIMARY KEY,
                ProjectId TEXT NOT NULL,
                Content TEXT,
                SetInChapter INTEGER,
                ExpectedResolutionChapter INTEGER,
                ResolvedInChapter INTEGER,
                IsResolved INTEGER,
                IsAbandoned INTEGER,
                CreatedAt TEXT
            );");

        // 创建世界观表
        ExecuteSql(connection, @"
            CREATE TABLE IF NOT EXISTS WorldViews (
                Id TEXT PRIMARY KEY,
                ProjectId TEXT NOT NULL,
                Name TEXT,
                Description TEXT,
                Geography TEXT,
                History TEXT,
                PowerSystem TEXT,
                Culture TEXT,
                Religion TEXT,
                Economy TEXT,
                Politics TEXT,
                Technology TEXT,
                Calendar TEXT,
                CreatedAt TEXT
            );");

        // 创建风格设定表
        ExecuteSql(connection, @"
            CREATE TABLE IF NOT EXISTS StyleSettings (
                Id TEXT PRIMARY KEY,
                ProjectId TEXT,
                Name TEXT,
                IsPreset INTEGER,
                SettingsJson TEXT,
                CreatedAt TEXT
            );");

        // 创建AI引擎配置表
        ExecuteSql(connection, @"
            CREATE TABLE IF NOT EXISTS AIEngineConfigs (
                Id TEXT PRIMARY KEY,
                Name TEXT,
                Type INTEGER,
                Provider TEXT,
                ApiUrl TEXT,
                ApiKey TEXT,
                DefaultModel TEXT,
                IsActive INTEGER,
                MaxTokens INTEGER,
                Temperature REAL,
                TopP REAL,
                FrequencyPenalty REAL,
                PresencePenalty REAL,
                TotalTokensUsed INTEGER,
                CreatedAt TEXT
            );");

        // The CREATE above omits ReasoningEffort, so a fresh database gains it here, and existing
        // rows get 1. SQLite's ADD COLUMN has no IF NOT EXISTS form, so every later run throws a
        // duplicate-column error, and the empty catch ignores that and any other exception.
        try
        {
            ExecuteSql(connection, "ALTER TABLE AIEngineConfigs ADD COLUMN ReasoningEffort INTEGER DEFAULT 1;");
        }
        catch { }

        // 创建应用设置表
        ExecuteSql(connection, @"
            CREATE TABLE IF NOT EXISTS AppSettings (
                Key TEXT PRIMARY KEY,
                Value TEXT
            );");

        // 创建任务路由表
        ExecuteSql(connection, @"
            CREATE TABLE IF NOT EXISTS TaskRoutings (
                TaskType TEXT PRIMARY KEY,
                EngineId TEXT
            );");

        // 创建应用日志表
        ExecuteSql(connection, @"
            CREATE TABLE IF NOT EXISTS AppLogs (
                Id TEXT PRIMARY KEY,
                ProjectId TEXT,
                Scope TEXT,
                Level TEXT,
                Message TEXT NOT NULL,
                CreatedAt TEXT
            );");

        // Queries on ProjectId alone, or on ProjectId with a CreatedAt range or sort, can use this
        // index. Queries on CreatedAt alone cannot, because CreatedAt is not the leading column.
        ExecuteSql(connection, @"
            CREATE INDEX IF NOT EXISTS IX_AppLogs_ProjectId_CreatedAt
            ON AppLogs(ProjectId, CreatedAt);");

        // 项目提示词列迁移（已有数据库需要补列）
        try { ExecuteSql(connection, "ALTER TABLE Projects ADD COLUMN WritingPrompt TEXT"); } catch { }
        // The CREATE already lists these columns, so on a new database each ALTER fails and is
        // ignored; only a Projects table that lacks a column gains it.
        try { ExecuteSql(connection, "ALTER TABLE Projects ADD COLUMN ContinuationContext TEXT"); } catch { }
        try { ExecuteSql(connection, "ALTER TABLE Projects ADD COLUMN ReferenceSourcePath TEXT"); } catch { }
        // DEFAULT 0 fills existing rows with 0, which the UPDATE below corrects for projects that
        // already have continuation context.
        try { ExecuteSql(connection, "ALTER TABLE Projects ADD COLUMN ReferenceMemoryReady INTEGER DEFAULT 0"); } catch { }
        // Runs on every start. A row whose ContinuationContext is 'abc' gets 1, while NULL
        // (coalesced to '') or '' keeps its current value, so a row with the flag at 0 and
        // non-empty context is set back to 1.
        ExecuteSql(connection, @"
            UPDATE Projects
            SET ReferenceMemoryReady = 1
            WHERE COALESCE(ContinuationContext, '') <> '';");

        // 人类化级别列迁移
        try { ExecuteSql(connection, @"ALTER TABLE Projects ADD COLUMN HumanizationLevel INTEGER DEFAULT 0;"); } catch { }

        // The using declaration still disposes the connection on return, so it is released even
        // when an exception above skips this Close.
        connection.Close();
    }

    /// <summary>
    /// Runs one parameterless statement per command, discards the affected-row count and lets
    /// exceptions propagate, which the try/catch blocks around the ALTERs depend on.
    /// </summary>
    private void ExecuteSql(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Points at novelistai.db in a NovelistAI folder under local application data, for example
    /// %LOCALAPPDATA%\NovelistAI\novelistai.db on Windows.
    /// </summary>
    public static string GetDefaultConnectionString()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dbFolder = Path.Combine(appData, "NovelistAI");
        // SQLite creates a missing file but not a missing directory, and CreateDirectory does
        // nothing when the folder already exists.
        Directory.CreateDirectory(dbFolder);
        var dbFile = Path.Combine(dbFolder, "novelistai.db");
        return $"Data Source={dbFile}";
    }
}
