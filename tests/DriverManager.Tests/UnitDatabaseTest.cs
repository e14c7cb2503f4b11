using System;
using System.IO;
using System.Reflection;
using DataRWDalDrive.DB;

namespace DriverManager.Tests
{
    /// <summary>
    /// Gives each test a fresh database made from the shipped schema, deleted afterwards, and forgets
    /// the cached unit record before and after it.
    /// </summary>
    public abstract class UnitDatabaseTest : IDisposable
    {
        protected UnitDatabaseTest()
        {
            SqliteHelper.DatabaseFile = Path.Combine(Path.GetTempPath(), "dm-test-" + Guid.NewGuid().ToString("N") + ".db");
            ResetUnitCache();
        }

        public void Dispose()
        {
            ResetUnitCache();
            File.Delete(SqliteHelper.DatabaseFile);
            SqliteHelper.DatabaseFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriverManager.db");
        }

        protected static void ResetUnitCache()
        {
            typeof(DBAccessor).GetField("softwareInformation", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
