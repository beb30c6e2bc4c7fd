/*
 * Each instance creates a uniquely named PostgreSQL database and points the static DbWorker config
 * at it, which is why test parallelization is turned off; Dispose drops the database through the
 * server's "postgres" database.
 */
using System;
using AgentCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentTests
{
    /// <summary>
    /// Новая БД на PostgreSQL (адрес и пользователь - из AGENT_TEST_DB_ADDRESS, AGENT_TEST_DB_USER, AGENT_TEST_DB_PASSWORD),
    /// созданная DbUtil.CreateDb и заданная DbWorker; удаляется по завершении
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public readonly DbConfig Config;

        /// <summary>
        /// With create false, DbWorker is pointed at a newly named database that nothing here
        /// creates.
        /// </summary>
        public TestDatabase(bool create = true)
        {
            Config = NewConfig();
            if (create)
            {
                DbUtil.CreateDb(Config, out var result, _ => { });
                Assert.True(result.IsOk, result.ToString());
            }
            DbWorker.SetConfig(Config);
        }

        public static DbConfig NewConfig() => new DbConfig
        {
            Address = Environment.GetEnvironmentVariable("AGENT_TEST_DB_ADDRESS") ?? "127.0.0.1:5432",
            User = Environment.GetEnvironmentVariable("AGENT_TEST_DB_USER") ?? "postgres",
            Password = Environment.GetEnvironmentVariable("AGENT_TEST_DB_PASSWORD") ?? "postgres",
            DbName = "agent_test_" + Guid.NewGuid().ToString("N").Substring(0, 12)
        };

        public void Dispose()
        {
            // Pooled connections to the test database are closed first, and FORCE ends any other
            // sessions.
            Npgsql.NpgsqlConnection.ClearAllPools();
            var admin = new DbConfig { Address = Config.Address, User = Config.User, Password = Config.Password, DbName = "postgres" };
            DbWorker.SetConfig(admin);
            // The result is discarded, so a failed drop does not fail the test.
            DbWorker.ExecuteScript("DROP DATABASE IF EXISTS " + Config.DbName + " WITH (FORCE)", false, out _);
        }
    }
}
