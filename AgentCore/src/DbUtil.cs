/*
 * Creates or upgrades the PostgreSQL database by running one embedded schema script. CreateDb
 * first connects to the server's postgres database and creates the target database if it is
 * absent. Both CreateDb and UpgradeDb then run the same script in one transaction on the target
 * database, so the script must work on an empty database and on one of an older version. Failures
 * become a DbCreateError in the Result, and progress text goes to the callback step by step.
 */
using System;
using System.IO;
using System.Reflection;
using Npgsql;

namespace AgentCore
{
    /// <summary>
    /// Создание и обновление структуры БД скриптом schema.sql
    /// </summary>
    public static class DbUtil
    {
        /// <summary>
        /// Appears here only in progress messages. The script alone decides what structure results.
        /// </summary>
        public const int DbVersion = 2;

        internal static string GetSchemaScript()
        {
            // The resource name must match exactly. If the resource is absent,
            // GetManifestResourceStream returns null and the StreamReader constructor throws,
            // which the callers turn into a DbCreateError result.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("schema.sql"))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Создание БД (если её нет) и её структуры
        /// </summary>
        public static void CreateDb(DbConfig config, out Result result, Action<string> progress)
        {
            result = new Result();
            try
            {
                progress($"Подключение к серверу БД {config.Address}");
                // The target database may not exist yet, so this first connection goes to the
                // postgres maintenance database.
                using (var connection = new NpgsqlConnection(config.GetConnectionString("postgres")))
                {
                    connection.Open();
                    bool exists;
                    // The existence check is parameterised and compares the name exactly,
                    // including case.
                    using (var cmd = new NpgsqlCommand("SELECT EXISTS (SELECT 1 FROM pg_database WHERE datname = @name)", connection))
                    {
                        cmd.Parameters.AddWithValue("name", config.DbName);
                        exists = (bool)cmd.ExecuteScalar();
                    }
                    if (exists)
                        progress($"БД '{config.DbName}' уже существует");
                    else
                    {
                        progress($"Создание БД '{config.DbName}'");
                        // CREATE DATABASE accepts no bind parameters, so the server quotes the
                        // name with quote_ident. A lower-case name such as agentdb stays bare,
                        // while Agent DB comes back wrapped in double quotes and keeps its case
                        // and space.
                        using (var quote = new NpgsqlCommand("SELECT quote_ident(@name)", connection))
                        {
                            quote.Parameters.AddWithValue("name", config.DbName);
                            using (var cmd = new NpgsqlCommand("CREATE DATABASE " + (string)quote.ExecuteScalar(), connection))
                                cmd.ExecuteNonQuery();
                        }
                    }
                }
                // Runs after the postgres connection is disposed, on a new connection to the
                // target database.
                RunSchemaScript(config, progress);
            }
            catch (Exception e)
            {
                result.Set(ErrorCode.DbCreateError, $"Ошибка создания БД '{config.DbName}': {e.Message}");
            }
        }

        /// <summary>
        /// Обновление структуры БД версии fromVersion до текущей
        /// </summary>
        public static void UpgradeDb(DbConfig config, int fromVersion, ref Result result, Action<string> progress)
        {
            // The ref result is replaced. fromVersion only appears in the progress text, and the
            // whole script runs unchanged.
            result = new Result();
            try
            {
                progress($"Обновление БД '{config.DbName}' с версии {fromVersion} до версии {DbVersion}");
                RunSchemaScript(config, progress);
            }
            catch (Exception e)
            {
                result.Set(ErrorCode.DbCreateError, $"Ошибка обновления БД '{config.DbName}': {e.Message}");
            }
        }

        private static void RunSchemaScript(DbConfig config, Action<string> progress)
        {
            progress("Создание структуры БД");
            using (var connection = new NpgsqlConnection(config.ConnectionString))
            {
                connection.Open();
                // The script runs as one command inside a transaction. An error partway through
                // skips Commit, and disposing the transaction rolls back everything the script
                // did.
                using (var transaction = connection.BeginTransaction())
                using (var cmd = new NpgsqlCommand(GetSchemaScript(), connection, transaction))
                {
                    cmd.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
            progress($"Структура БД '{config.DbName}' версии {DbVersion} создана");
        }
    }
}
