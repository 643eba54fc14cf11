/*
 * Runs the data object, its transaction-holding variant, the batch runner, the CRUD log, the
 * identity and comparison helpers and the WHERE builder against SQL Server. Each test then checks
 * results and table contents directly through Env. The constructor resets the tables, so each test
 * starts with Item holding apple at Id 1, priced between 1 and 2, and pear at Id 2 at 2.25.
 * Dispose clears the registry key setting and restores the database type. Row counts returned by
 * data calls include any log row written in the same call, so a logged insert reports 2.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Helper.DalHelper;
using Microsoft.Win32;
using SyraNo;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The data jobs with DbType MS_SQL, through the SQL Server stand-in.</summary>
    public class SqlServerDataTests : IDisposable
    {
        public SqlServerDataTests()
        {
            // Restores Item to its two starting rows before every test; the log tables start
            // empty, as the counts of 1 in the log tests show.
            Env.FreshSqlTables();
        }

        public void Dispose()
        {
            // Clears the registry key setting that the connection test sets, so later tests read
            // connection strings from configuration again.
            Env.Set("ConnectionStringsRegistryKeyName", null);
            Env.UseDbType("MS_SQL");
        }

        private static SqlCommand Insert(string pName)
        {
            // Each call makes a new command with @Name bound and @Price fixed at 3, which becomes
            // the highest price once inserted.
            var cmd = new SqlCommand("INSERT INTO Item (Name, Price) VALUES (@Name, @Price)");
            cmd.Parameters.AddWithValue("@Name", pName);
            cmd.Parameters.AddWithValue("@Price", 3m);
            return cmd;
        }

        [Fact]
        public void ExecuteNonQueryStatement_RunsTextProceduresAndTransactions()
        {
            var db = ZENNOTIADataObject.Instance();
            Assert.Equal(1, db.ExecuteNonQueryStatement(Insert("plum")));
            // The transaction flag does not change the count returned for a single insert.
            Assert.Equal(1, db.ExecuteNonQueryStatement(Insert("fig"), true));

            Env.Sql("CREATE PROCEDURE AddItem @Name NVARCHAR(100), @Price DECIMAL(10,2) AS INSERT INTO Item (Name, Price) VALUES (@Name, @Price)");
            // Here the dictionary keys keep the @ prefix. A single SqlParameter is accepted as
            // well, as the delete below shows.
            Assert.Equal(1, db.ExecuteNonQueryStatement("AddItem", new Dictionary<string, object> { { "@Name", "kiwi" }, { "@Price", 4m } }));
            Env.Sql("CREATE PROCEDURE DeleteItem @Name NVARCHAR(100) AS DELETE FROM Item WHERE Name = @Name");
            Assert.Equal(1, db.ExecuteNonQueryStatement("DeleteItem", new SqlParameter("@Name", "apple")));

            // 4 = the two starting rows plus plum, fig and kiwi, minus apple.
            Assert.Equal(4, Env.Count("Item"));
            Assert.Equal(4L, Convert.ToInt64(Env.Sql("SELECT COUNT(*) FROM Item WHERE Name IN ('fig', 'kiwi', 'pear', 'plum')")));
        }

        [Fact]
        public void ExecuteNonQueryStatement_TransactionalFailureRollsBackTheWholeText()
        {
            var cmd = Insert("plum");
            cmd.CommandText += "; INSERT INTO Missing (X) VALUES (1)";
            // The second statement fails, so the whole text is rolled back and the SqlException
            // reaches the caller as a SqlException.
            Assert.Throws<SqlException>(() => ZENNOTIADataObject.Instance().ExecuteNonQueryStatement(cmd, true));
            Assert.Equal(2, Env.Count("Item"));
        }

        [Fact]
        public void ExecuteNonQueryStatement_WithLog_WritesTheAdHocLogRowForTheSessionUser()
        {
            Env.Request("user7");
            // 2 is the insert plus the AdHocQueryLog row written with it, and the user comes from
            // the request made just above.
            Assert.Equal(2, ZENNOTIADataObject.Instance().ExecuteNonQueryStatement(Insert("plum"), true, true));
            Assert.Equal("user7|@Name = plum;@Price = 3", Env.Sql("SELECT CrudUserID + '|' + CrudParameterValues FROM AdHocQueryLog"));
            // The logged method name is the caller's, here this test.
            Assert.Contains("ExecuteNonQueryStatement_WithLog", (string)Env.Sql("SELECT CrudMethodName FROM AdHocQueryLog"));
        }

        [Fact]
        public void ReadOnlyPage_RefusesChangesButLetsTheExceptionLogThrough()
        {
            // A read-only request refuses any statement that changes data, with an
            // ApplicationException that mentions Authorization.
            Env.Request(pReadOnly: true);
            var db = ZENNOTIADataObject.Instance();
            var refused = Assert.Throws<ApplicationException>(() => db.ExecuteNonQueryStatement(Insert("plum")));
            Assert.Contains("Authorization", refused.Message);
            // The check looks at the statement and not at the method, so GetRecords running a
            // DELETE is refused too.
            Assert.Throws<ApplicationException>(() => db.GetRecords(new DataTable(), new SqlCommand("DELETE FROM Item")));

            Env.Sql("CREATE TABLE ExceptionLog (Message NVARCHAR(100))");
            // A write to ExceptionLog is still allowed on a read-only page, and no Item row
            // changes.
            Assert.Equal(1, db.ExecuteNonQueryStatement(new SqlCommand("INSERT INTO ExceptionLog (Message) VALUES ('boom')")));
            Assert.Equal(2, Env.Count("Item"));
        }

        [Fact]
        public void ExecuteScalarStatement_RunsTextAndProcedures()
        {
            var db = ZENNOTIADataObject.Instance();
            Assert.Equal(2L, Convert.ToInt64(db.ExecuteScalarStatement(new SqlCommand("SELECT COUNT(*) FROM Item"))));
            Env.Sql("CREATE PROCEDURE PriceOf @Name NVARCHAR(100) AS SELECT Price FROM Item WHERE Name = @Name");
            // A procedure's scalar comes back typed, here as the decimal 2.25.
            Assert.Equal(2.25m, db.ExecuteScalarStatement("PriceOf", new Dictionary<string, object> { { "@Name", "pear" } }));
            // When the procedure returns no row, the result is null.
            Assert.Null(db.ExecuteScalarStatement("PriceOf", new SqlParameter("@Name", "none")));
        }

        [Fact]
        public void GetRecords_FillsTablesAndNamesUnnamedOnes()
        {
            var db = ZENNOTIADataObject.Instance();
            var table = new DataTable();
            var cmd = new SqlCommand("SELECT Id, Name, Price FROM Item WHERE Price > @Min ORDER BY Id");
            cmd.Parameters.AddWithValue("@Min", 1m);
            db.GetRecords(table, cmd);
            // A table with no name is named Table1 when filled, and @Min of 1 keeps both rows.
            Assert.Equal("Table1", table.TableName);
            Assert.Equal(new object[] { "apple", "pear" }, new[] { table.Rows[0]["Name"], table.Rows[1]["Name"] });

            var set = new DataSet();
            // Each result set fills its own table, in statement order.
            db.GetRecords(set, new SqlCommand("SELECT Name FROM Item; SELECT COUNT(*) AS N FROM Item"));
            Assert.Equal(2, set.Tables.Count);
            Assert.Equal(2L, Convert.ToInt64(set.Tables[1].Rows[0]["N"]));

            Env.Sql("CREATE PROCEDURE Cheap AS SELECT Name FROM Item WHERE Price < 2");
            var viaProcedure = new DataTable("Named");
            // The null is cast so the call picks the DbParameter overload, and a table that
            // already has a name keeps it.
            db.GetRecords(viaProcedure, "Cheap", (DbParameter)null);
            Assert.Equal("Named", viaProcedure.TableName);
            Assert.Equal("apple", viaProcedure.Rows[0][0]);
        }

        [Fact]
        public void Connection_ComesByNameFromConfigOrEncryptedFromTheRegistry()
        {
            // The second argument of Env.Sql names the database, so each database gets a Marker
            // row that shows which one a connection reached.
            Env.Sql("CREATE TABLE IF NOT EXISTS Marker (Db NVARCHAR(20)); DELETE FROM Marker; INSERT INTO Marker VALUES ('other')", "other");
            Env.Sql("CREATE TABLE IF NOT EXISTS Marker (Db NVARCHAR(20)); DELETE FROM Marker; INSERT INTO Marker VALUES ('second')", "second");
            Env.Sql("CREATE TABLE IF NOT EXISTS Marker (Db NVARCHAR(20)); DELETE FROM Marker; INSERT INTO Marker VALUES ('reg')", "reg");
            Env.Sql("CREATE TABLE IF NOT EXISTS Marker (Db NVARCHAR(20)); DELETE FROM Marker; INSERT INTO Marker VALUES ('backend')");
            var marker = new SqlCommand("SELECT Db FROM Marker");

            // Another name used first, by both kinds of object, leaves the default connection alone.
            var other = ZENNOTIADataObject.Instance("ignored", "ConnStrSqlOther");
            // With ConnStrSqlOther the first argument plays no part: the other database is reached
            // whatever name is given.
            Assert.Equal("other", other.ExecuteScalarStatement(marker));
            var otherTran = ZENNOTIADataObjectAdoTran.Instance("ignored", "ConnStrSqlOther");
            // The transaction variant is used between BeginTransaction and CommitTransaction.
            otherTran.BeginTransaction();
            Assert.Equal("other", otherTran.ExecuteScalarStatement(new SqlCommand(marker.CommandText)));
            otherTran.CommitTransaction();
            var tran = ZENNOTIADataObjectAdoTran.Instance();
            tran.BeginTransaction();
            Assert.Equal("backend", tran.ExecuteScalarStatement(new SqlCommand(marker.CommandText)));
            tran.CommitTransaction();
            Assert.Equal("backend", ZENNOTIADataObject.Instance().ExecuteScalarStatement(new SqlCommand(marker.CommandText)));
            // ... and an object made for another name keeps it after a default one was made.
            Assert.Equal("other", other.ExecuteScalarStatement(new SqlCommand(marker.CommandText)));
            // With ConnStrSql the first argument does choose the database, and second is reached.
            Assert.Equal("second", ZENNOTIADataObject.Instance("second", "ConnStrSql").ExecuteScalarStatement(new SqlCommand(marker.CommandText)));

            const string key = @"HKEY_CURRENT_USER\Software\BackendTests";
            // The registry holds the connection string encrypted with machine-scope DPAPI and
            // base64, in a value named after the connection.
            byte[] secret = ProtectedData.Protect(Encoding.UTF8.GetBytes(string.Format("Data Source=127.0.0.1,{0};User Id=sa;Password=x;Initial Catalog=reg;", Env.Port)), null, DataProtectionScope.LocalMachine);
            Registry.SetValue(key, "ConnStrReg", Convert.ToBase64String(secret));
            Env.Set("ConnectionStringsRegistryKeyName", key);
            // With the key setting in place, ConnStrReg is read from the registry. The catalog in
            // the stored string wins over the backend argument.
            Assert.Equal("reg", ZENNOTIADataObject.Instance("backend", "ConnStrReg").ExecuteScalarStatement(new SqlCommand(marker.CommandText)));
        }

        [Fact]
        public void AdoTran_CommitsOrRollsBackEverythingItRan()
        {
            Env.Request("user9");
            var tran = ZENNOTIADataObjectAdoTran.Instance();
            tran.BeginTransaction();
            // 2 again counts the insert and its log row. The scalar and GetRecords then see the
            // uncommitted plum inside the same transaction.
            Assert.Equal(2, tran.ExecuteNonQueryStatement(Insert("plum"), true));
            Assert.Equal(3L, Convert.ToInt64(tran.ExecuteScalarStatement(new SqlCommand("SELECT COUNT(*) FROM Item"))));
            var table = new DataTable();
            tran.GetRecords(table, new SqlCommand("SELECT Name FROM Item WHERE Name = 'plum'"));
            Assert.Equal(1, table.Rows.Count);
            tran.CommitTransaction();
            Assert.Equal(3, Env.Count("Item"));
            // The commit keeps the single log row written by the logged insert.
            Assert.Equal(1, Env.Count("AdHocQueryLog"));

            tran = ZENNOTIADataObjectAdoTran.Instance();
            tran.BeginTransaction();
            tran.ExecuteNonQueryStatement(Insert("fig"), true);
            // The rollback removes fig and its log row together, leaving the counts as they were
            // before.
            tran.RollbackTransaction();
            Assert.Equal(3, Env.Count("Item"));
            Assert.Equal(1, Env.Count("AdHocQueryLog"));
        }

        [Fact]
        public void Batch_RunsCommandsTogetherWithUniqueParameterNames()
        {
            var batch = ZENNOTIABatchProcess.Instance();
            var commands = new List<DbCommand> { Insert("plum"), Insert("fig") };
            // Run together with the true flag, the two inserts report 2 rows. The batch renames
            // the second command's clashing parameter, so its text now uses @Name1.
            Assert.Equal(2, batch.Proceed(commands, true));
            Assert.Contains("@Name1", commands[1].CommandText);
            Assert.Equal(4, Env.Count("Item"));

            var table = new DataTable();
            var select = new SqlCommand("SELECT Name FROM Item WHERE Name = @Name");
            select.Parameters.AddWithValue("@Name", "fig");
            // Given a table, the batch fills it from the select.
            batch.Proceed(new List<DbCommand> { select }, false, table);
            Assert.Equal("fig", table.Rows[0][0]);

            object scalar = null;
            // Given a ref object, the batch stores the single value of the result: 3, the price of
            // the inserted rows.
            batch.Proceed(new List<DbCommand> { new SqlCommand("SELECT MAX(Price) FROM Item") }, false, ref scalar);
            Assert.Equal(3m, Convert.ToDecimal(scalar));

            var tran = ZENNOTIADataObjectAdoTran.Instance();
            tran.BeginTransaction();
            // Given an open transaction, the batch runs inside it, so the rollback also removes
            // kiwi and lime.
            Assert.Equal(2, batch.Proceed(new List<DbCommand> { Insert("kiwi"), Insert("lime") }, tran));
            tran.RollbackTransaction();
            Assert.Equal(4, Env.Count("Item"));
        }

        [Fact]
        public void Batch_RefusesTheParameterLimitBeforeRunning()
        {
            var cmd = new SqlCommand("SELECT 1");
            // SQL Server allows at most 2100 parameters in a request. A command carrying 2100 is
            // refused by the batch before it runs.
            for (int i = 0; i < 2100; i++)
                cmd.Parameters.AddWithValue("@p" + i, i);
            var ex = Assert.Throws<ApplicationException>(() => ZENNOTIABatchProcess.Instance(false).Proceed(new List<DbCommand> { cmd }));
            Assert.Contains("exceeded the limit", ex.Message);
        }

        [Fact]
        public void CrudLog_IsWrittenOnlyWhenTheStatementChangedRows()
        {
            var log = ZENNOTIALog.Instance();
            // Id 2 exists and Id 99 does not, so only the first update changes a row and is
            // logged.
            foreach (string id in new[] { "2", "99" })
            {
                var cmd = new SqlCommand("UPDATE Item SET Price = @Price WHERE Id = @Id");
                cmd.Parameters.AddWithValue("@Price", 9m);
                cmd.Parameters.AddWithValue("@Id", int.Parse(id));
                cmd.CommandText += log.GetLogTableInsertQuery();
                // The user is passed explicitly here, and auditor is recorded.
                log.AddLogCommand(cmd, "auditor", "Item", id, CrudTypes.Update, "Price=9");
                ZENNOTIADataObject.Instance().ExecuteNonQueryStatement(cmd);
            }
            Assert.Equal("auditor|Item|U|2|Price=9", Env.Sql("SELECT CrudUserID + '|' + CrudTableName + '|' + CrudType + '|' + PKValue + '|' + CrudValues FROM CrudLog"));
            Assert.Equal(1, Env.Count("CrudLog"));

            // A delete has no values to record: they are stored as NULL.
            var del = new SqlCommand("DELETE FROM Item WHERE Id = @Id");
            del.Parameters.AddWithValue("@Id", 1);
            del.CommandText += log.GetLogTableInsertQuery();
            log.AddLogCommand(del, "boss", "Item", "1", CrudTypes.Delete, "");
            ZENNOTIADataObject.Instance().ExecuteNonQueryStatement(del);
            // Deleting Id 1 leaves only pear.
            Assert.Equal(1, Env.Count("Item"));
            Assert.Equal("boss|Item|D|1", Env.Sql("SELECT CrudUserID + '|' + CrudTableName + '|' + CrudType + '|' + PKValue FROM CrudLog WHERE CrudValues IS NULL"));
        }

        [Fact]
        public void GetIdentityValue_GivesTheNewKeyAfterAnInsert()
        {
            var cmd = Insert("plum");
            // The parameter's value is set when the insert runs; plum is the third row, so the
            // value is 3.
            DbParameter newId = ZENNOTIAUtil.GetIdentityValue(cmd, "@pPKValue");
            ZENNOTIADataObject.Instance().ExecuteNonQueryStatement(cmd);
            Assert.Equal(3, newId.Value);

            var subclassCmd = Insert("fig");
            // Env's NewId gives the same kind of parameter, and fig gets Id 4.
            DbParameter viaHelper = new Env().NewId(subclassCmd);
            ZENNOTIADataObject.Instance().ExecuteNonQueryStatement(subclassCmd);
            Assert.Equal(4, viaHelper.Value);
        }

        [Fact]
        public void UseToCompare_RaisesItsMessageWhenTheComparisonHolds()
        {
            var cmd = new SqlCommand("SELECT COUNT(*) FROM Item WHERE Name = @Name");
            cmd.Parameters.AddWithValue("@Name", "pear");
            // The check raises its message when the count is greater than 0. pear exists, so the
            // statement fails.
            cmd.UseToCompare(DbComparisonOperators.Greater, "0", "It's taken");
            var ex = Assert.Throws<SqlException>(() => ZENNOTIADataObject.Instance().ExecuteNonQueryStatement(cmd));
            Assert.Contains("ZENNOTIAErr: It's taken", ex.Message);
            // The raised error has severity class 17, and its message carries the given text after
            // a fixed prefix.
            Assert.Equal(17, ex.Class);

            var free = new SqlCommand("SELECT COUNT(*) FROM Item WHERE Name = 'none'");
            free.UseToCompare(DbComparisonOperators.Greater, "0", "It's taken");
            // No row is named none, so the count is 0, the comparison does not hold and the
            // statement runs without an error.
            ZENNOTIADataObject.Instance().ExecuteNonQueryStatement(free);
        }

        [Fact]
        public void HandleException_AddsTheSqlAndTheCallingMethod()
        {
            var cmd = new SqlCommand("SELECT * FROM Missing");
            // The exception that leaves the data object carries the statement text under SQL and
            // the calling method under Method in its Data.
            var ex = Assert.ThrowsAny<Exception>(() => ZENNOTIADataObject.Instance().GetRecords(new DataTable(), cmd));
            Assert.Equal("SELECT * FROM Missing", ex.Data["SQL"]);
            Assert.False(string.IsNullOrEmpty((string)ex.Data["Method"]));
        }

        [Fact]
        public void WhereBuilder_FiltersOnTheServer()
        {
            // Each builder call appends a clause and binds its parameter. The clauses are: names
            // starting with pe, prices between 2 and 3, not apple, sorted by Name.
            var cmd = new SqlCommand("SELECT Name FROM Item")
                .Where().Like("Name", SqlParameterBuilder.CreateSqlParameter("@Start", SqlDbType.NVarChar, "pe"), LikeParams.StartWith)
                .And().Between("Price", new SqlParameter("@Low", 2m), new SqlParameter("@High", 3m))
                .And().NotEqual("Name", new SqlParameter("@Not", "apple"))
                .OrderBy(new[] { "Name" });
            var table = new DataTable();
            ZENNOTIADataObject.Instance().GetRecords(table, cmd);
            // Only pear passes all three conditions.
            Assert.Equal(1, table.Rows.Count);
            Assert.Equal("pear", table.Rows[0][0]);

            var ends = new SqlCommand("SELECT COUNT(*) FROM Item").Where().NotLike("Name", new SqlParameter("@End", "ar"), LikeParams.EndWith);
            // The only name not ending in ar is apple, so the count is 1.
            Assert.Equal(1L, Convert.ToInt64(ZENNOTIADataObject.Instance().ExecuteScalarStatement(ends)));

            // The IN list's values are bound as parameters, not written into the text.
            var listed = new SqlCommand("SELECT COUNT(*) FROM Item").Where().In("Name", "'pear', 'O''Brien'");
            // The list text is read as SQL literals, so the doubled quote becomes a single quote
            // in the bound value. Only pear is in Item, so the count is 1.
            Assert.Equal(new object[] { "pear", "O'Brien" }, listed.Parameters.Cast<SqlParameter>().Select(p => p.Value));
            Assert.Equal(1L, Convert.ToInt64(ZENNOTIADataObject.Instance().ExecuteScalarStatement(listed)));
        }
    }
}
