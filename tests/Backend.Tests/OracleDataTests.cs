/*
 * Runs the data object, the batch runner, the CRUD log and the identity helper against an Oracle
 * database, with the DbType setting switched to ORACLE. Each test checks row counts and log rows
 * after each call. The constructor rebuilds the database file for every test and Dispose switches
 * the setting back. Every test therefore starts from the log tables plus ITEM holding apple and
 * pear. Parameter names here carry the colon prefix, both in the command text and in the parameter
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Oracle.DataAccess.Client;
using SyraNo;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The data jobs with DbType ORACLE, through the Oracle client stand-in.</summary>
    public class OracleDataTests : IDisposable
    {
        public OracleDataTests()
        {
            // ora-user is the session user that the ad hoc and CRUD logs record later when no user
            // is passed.
            Env.Request("ora-user");
            Env.UseDbType("ORACLE");
            // Deleting the database file before the tables are created gives each test the same
            // start, with apple at ID 1 and pear at ID 2.
            File.Delete(Env.OracleDb);
            Env.Ora(Env.Schema("LogTables.oracle.sql"));
            Env.Ora("CREATE TABLE ITEM (ID NUMBER GENERATED ALWAYS AS IDENTITY PRIMARY KEY, NAME VARCHAR2(100), PRICE NUMBER(10,2));" +
                    "INSERT INTO ITEM (NAME, PRICE) VALUES ('apple', 1.5); INSERT INTO ITEM (NAME, PRICE) VALUES ('pear', 2.25);");
        }

        public void Dispose()
        {
            // Switches back so the test classes that expect SQL Server are not left on ORACLE.
            Env.UseDbType("MS_SQL");
        }

        /// <summary>
        /// Each call gives a new command with the name bound and the price fixed at 3, which the
        /// log assertions print as 3.
        /// </summary>
        private static DbCommand Insert(string pName)
        {
            var cmd = new OracleCommand("INSERT INTO ITEM (NAME, PRICE) VALUES (:pName, :pPrice);");
            cmd.Parameters.Add(":pName", pName);
            cmd.Parameters.Add(":pPrice", 3m);
            return cmd;
        }

        /// <summary>
        /// Counts rows directly through Env, outside the data object, so that rollbacks are checked
        /// on their own.
        /// </summary>
        private static int Count(string pTable) => Convert.ToInt32(Env.Ora("SELECT COUNT(*) FROM " + pTable));

        [Fact]
        public void ExecuteNonQueryStatement_RunsTextProceduresTransactionsAndTheAdHocLog()
        {
            var db = ZENNOTIADataObject.Instance();
            Assert.Equal(1, db.ExecuteNonQueryStatement(Insert("plum")));
            Env.Ora("CREATE OR REPLACE PROCEDURE ADD_ITEM (pName IN VARCHAR2, pPrice IN NUMBER) AS BEGIN INSERT INTO ITEM (NAME, PRICE) VALUES (pName, pPrice); END;");
            // A name with a dictionary runs the stored procedure; here the keys have no colon and
            // match the procedure's argument names.
            db.ExecuteNonQueryStatement("ADD_ITEM", new Dictionary<string, object> { { "pName", "kiwi" }, { "pPrice", 4m } });
            // 4 = apple and pear plus plum and kiwi.
            Assert.Equal(4, Count("ITEM"));

            var failing = Insert("fig");
            failing.CommandText += " INSERT INTO MISSING (X) VALUES (1);";
            // With the transaction flag set, the failure of the appended statement also undoes the
            // fig insert, so the count stays at 4.
            Assert.ThrowsAny<Exception>(() => db.ExecuteNonQueryStatement(failing, true));
            Assert.Equal(4, Count("ITEM"));

            // The third flag writes an ADHOCQUERYLOG row. Its parameter text joins each name =
            // value pair with a semicolon, in parameter order.
            db.ExecuteNonQueryStatement(Insert("fig"), true, true);
            Assert.Equal(5, Count("ITEM"));
            Assert.Equal("ora-user|:pName = fig;:pPrice = 3", Env.Ora("SELECT CRUDUSERID || '|' || CRUDPARAMETERSVALUES FROM ADHOCQUERYLOG"));
        }

        [Fact]
        public void ExecuteScalarAndGetRecords_ReadText()
        {
            var db = ZENNOTIADataObject.Instance();
            var scalar = new OracleCommand("SELECT PRICE FROM ITEM WHERE NAME = :pName");
            scalar.Parameters.Add(":pName", "pear");
            // The price comes back as a number that converts to 2.25.
            Assert.Equal(2.25m, Convert.ToDecimal(db.ExecuteScalarStatement(scalar)));

            var table = new DataTable();
            // A table with no name is given the name Table1 when filled.
            db.GetRecords(table, new OracleCommand("SELECT NAME FROM ITEM ORDER BY ID"));
            Assert.Equal("Table1", table.TableName);
            Assert.Equal(new object[] { "apple", "pear" }, new[] { table.Rows[0][0], table.Rows[1][0] });

            var set = new DataSet();
            // Two statements separated by a semicolon fill two tables in the set, in statement
            // order.
            db.GetRecords(set, new OracleCommand("SELECT NAME FROM ITEM WHERE PRICE < 2; SELECT COUNT(*) FROM ITEM"));
            Assert.Equal("apple", set.Tables[0].Rows[0][0]);
            Assert.Equal(2, set.Tables.Count);
        }

        [Fact]
        public void Batch_RunsCommandsAsOneTransaction()
        {
            var batch = ZENNOTIABatchProcess.Instance();
            // The true flag runs the list in one transaction, and the result 2 is the total of
            // rows changed by both inserts.
            Assert.Equal(2, batch.Proceed(new List<DbCommand> { Insert("plum"), Insert("fig") }, true));
            Assert.Equal(4, Count("ITEM"));

            var failing = new List<DbCommand> { Insert("kiwi"), new OracleCommand("INSERT INTO MISSING (X) VALUES (1);") };
            // kiwi is inserted first, but the missing table fails the batch, so the kiwi row is
            // rolled back as well.
            Assert.ThrowsAny<Exception>(() => batch.Proceed(failing, true));
            Assert.Equal(4, Count("ITEM"));
        }

        [Fact]
        public void CrudLog_IsWrittenWithTheStatement()
        {
            var log = ZENNOTIALog.Instance();
            var cmd = new OracleCommand("UPDATE ITEM SET PRICE = :pPrice WHERE ID = :pId");
            cmd.Parameters.Add(":pPrice", 9m);
            cmd.Parameters.Add(":pId", 2);
            // The log insert text is appended to the statement and AddLogCommand then binds its
            // values, so one call runs both. A null user falls back to the session user, and the
            // update type is stored as U.
            cmd.CommandText += log.GetLogTableInsertQuery();
            log.AddLogCommand(cmd, null, "ITEM", "2", CrudTypes.Update, "PRICE=9");
            // 2 counts the updated row plus the log row.
            Assert.Equal(2, ZENNOTIADataObject.Instance().ExecuteNonQueryStatement(cmd));
            Assert.Equal("ora-user|ITEM|U|2|PRICE=9", Env.Ora("SELECT CRUDUSERID || '|' || CRUDTABLENAME || '|' || CRUDTYPE || '|' || PKVALUE || '|' || CRUDVALUES FROM CRUDLOG"));

            // A delete has no values to record: they are stored as NULL.
            var del = new OracleCommand("DELETE FROM ITEM WHERE ID = :pId");
            del.Parameters.Add(":pId", 1);
            del.CommandText += log.GetLogTableInsertQuery();
            log.AddLogCommand(del, null, "ITEM", "1", CrudTypes.Delete, "");
            // The delete and its log row again give 2.
            Assert.Equal(2, ZENNOTIADataObject.Instance().ExecuteNonQueryStatement(del));
            Assert.Equal("ora-user|ITEM|D|1", Env.Ora("SELECT CRUDUSERID || '|' || CRUDTABLENAME || '|' || CRUDTYPE || '|' || PKVALUE FROM CRUDLOG WHERE CRUDVALUES IS NULL"));
        }

        [Fact]
        public void GetIdentityValue_GivesTheNewKeyInBothForms()
        {
            var cmd = Insert("plum");
            // The statement is handed to the helper without its closing semicolon.
            cmd.CommandText = cmd.CommandText.TrimEnd(';');
            // The returned parameter is filled only once the command has run; plum is the third
            // row, so its ID is 3.
            DbParameter newId = ZENNOTIAUtil.GetIdentityValue(cmd, "vId", "ID");
            ZENNOTIADataObject.Instance().ExecuteNonQueryStatement(cmd);
            Assert.Equal(3, newId.Value);

            // A text that already opens a DECLARE block with its own variable also works, and fig
            // gets ID 4.
            var declared = new OracleCommand("DECLARE vNew NUMBER; BEGIN INSERT INTO ITEM (NAME) VALUES (:pName)");
            declared.Parameters.Add(":pName", "fig");
            DbParameter declaredId = ZENNOTIAUtil.GetIdentityValue(declared, "vNew", "ID");
            ZENNOTIADataObject.Instance().ExecuteNonQueryStatement(declared);
            Assert.Equal(4, declaredId.Value);
        }
    }
}
