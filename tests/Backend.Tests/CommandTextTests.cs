/*
 * Tests for the command-text helpers. They cover renaming and merging parameters, wrapping
 * statements in a transaction for the configured database type, mapping comparison operators and
 * rewriting comparisons into IN lists, spotting write statements and the exception-log table,
 * tidying text, and the fluent WHERE builder. The helpers pick their SQL from the DbType app
 * setting, so every test starts from a new request with MS_SQL selected. Tests that change a
 * setting put it back at the end, because settings are shared across the process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Helper.DalHelper;
using SyraNo;
using Xunit;

namespace Backend.Tests
{
    /// <summary>ZENNOTIAUtil's command composition and the WHERE-clause builder's text.</summary>
    public class CommandTextTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this set-up runs before every test.
        /// </summary>
        public CommandTextTests()
        {
            // Makes a new current HttpContext with an empty session and sets PageOrProcessReadOnly
            // back to false.
            Env.Request();
            // Also clears DefaultConnStr, so a connection string built for Oracle is not reused.
            Env.UseDbType("MS_SQL");
        }

        [Fact]
        public void MergeAndRename_KeepTextAndParametersMatched()
        {
            var to = new SqlCommand("UPDATE T SET A = @Id WHERE B = @IdType");
            to.Parameters.AddWithValue("@Id", 1);
            to.Parameters.AddWithValue("@IdType", 2);
            // The suffix goes on both the text and the parameter collection. "@Id" becomes "@Id7"
            // and "@IdType" becomes "@IdType7", not "@Id7Type".
            to.ChangeParameterNames(7);
            Assert.Equal("UPDATE T SET A = @Id7 WHERE B = @IdType7", to.CommandText);
            Assert.Equal("@IdType7", to.Parameters[1].ParameterName);

            var from = new SqlCommand("DELETE FROM U WHERE C = @C");
            from.Parameters.AddWithValue("@C", 3);
            // Joins the texts with "; " and moves the parameters, so the target holds 3 and the
            // source ends empty.
            to.MergeCommands(from);
            Assert.EndsWith("; DELETE FROM U WHERE C = @C", to.CommandText);
            Assert.Equal(3, to.Parameters.Count);
            Assert.Empty(from.Parameters);

            // Appends "_x" to the named parameter in the text.
            to.ChangeIdentityParameterName("@C", "_x");
            Assert.EndsWith("C = @C_x", to.CommandText);
        }

        [Fact]
        public void AddTransaction_WrapsTheTextForTheDatabaseType()
        {
            var cmd = new SqlCommand("DELETE FROM T");
            cmd.AddTransaction();
            // RemoveWriteLogTranSentences strips the BEGIN TRAN and COMMIT wrapper but keeps the
            // statement itself.
            Assert.Matches(@"^SET XACT_ABORT ON;\s+BEGIN TRAN\s+DELETE FROM T\s+COMMIT\s+$", cmd.CommandText);
            string stripped = cmd.CommandText.RemoveWriteLogTranSentences();
            Assert.DoesNotContain("BEGIN TRAN", stripped);
            Assert.DoesNotContain("COMMIT", stripped);
            Assert.Contains("DELETE FROM T", stripped);

            // For Oracle the statement goes inside an anonymous block that rolls back and
            // re-raises on any error.
            Env.UseDbType("ORACLE");
            var ora = new SqlCommand("DELETE FROM T;");
            ora.AddTransaction();
            Assert.Matches(@"^BEGIN\s+DELETE FROM T;\s+COMMIT;\s+EXCEPTION WHEN OTHERS THEN ROLLBACK; RAISE;\s+END;", ora.CommandText);
            Env.UseDbType("MS_SQL");
        }

        [Fact]
        public void Operators_MapToSqlAndConvertToInLists()
        {
            // Compared in the enum's declaration order. A value outside the enum, such as 99,
            // gives an empty string.
            Assert.Equal(new[] { "=", "<>", ">", ">=", "<", "<=", "LIKE", "NOT LIKE", "IS NULL", "IS NOT NULL" },
                Array.ConvertAll((DbComparisonOperators[])Enum.GetValues(typeof(DbComparisonOperators)), o => o.ToSqlOperator()));
            Assert.Equal(string.Empty, ((DbComparisonOperators)99).ToSqlOperator());

            var update = new SqlCommand("UPDATE T SET Name = @NameS WHERE Id = @IdW");
            update.Parameters.AddWithValue("@NameS", "x");
            update.Parameters.AddWithValue("@IdW", 1);
            // For Update the WHERE parameter has a W suffix (@IdW), while Delete uses the plain
            // @Id. The test checks that @IdW is removed from the collection once the IN list
            // replaces it.
            update.ConvertSqlComparisonOperatorToIN("Id", "1,2", CrudTypes.Update);
            Assert.Equal("UPDATE T SET Name = @NameS WHERE Id IN (1,2)", update.CommandText);
            Assert.False(update.Parameters.Contains("@IdW"));

            var delete = new SqlCommand("DELETE FROM T WHERE Id = @Id");
            delete.Parameters.AddWithValue("@Id", 1);
            delete.ConvertSqlComparisonOperatorToNOTIN("Id", "3", CrudTypes.Delete);
            Assert.Equal("DELETE FROM T WHERE Id NOT IN (3)", delete.CommandText);
        }

        [Fact]
        public void Detection_FindsChangesAndTheExceptionLog()
        {
            Assert.True(new SqlCommand("delete from T").HasIUDCommand());
            // Expected true because the word UPDATE appears inside the column name UPDATED_AT.
            Assert.True("SELECT UPDATED_AT FROM T".HasIUDComand());
            Assert.False("SELECT * FROM T".HasIUDComand());
            // The name is matched against the FullExceptionLogTableName setting regardless of
            // case; once that setting is null, nothing matches.
            Assert.True("INSERT INTO exceptionlog VALUES (1)".IsTableExceptionLog());
            Env.Set("FullExceptionLogTableName", null);
            Assert.False("INSERT INTO ExceptionLog VALUES (1)".IsTableExceptionLog());
            Env.Set("FullExceptionLogTableName", "ExceptionLog");
        }

        [Fact]
        public void TextHelpers_NormaliseBindAndDropJoinedColumns()
        {
            // Runs of spaces and tabs collapse to one space, and the space before ";" and the
            // repeated ";" go. The line break becomes a space and the ends are trimmed.
            Assert.Equal("A B; C;", "  A\t\tB ;;\r\nC;  ".PrepareCommandText());

            var insert = new SqlCommand("INSERT INTO T (Id, Name) VALUES (@Id, @Name)");
            // In an INSERT, only the VALUES placeholder for the column is replaced.
            insert.BindAnIdentityParameter("Id", "@pPKValue");
            Assert.Equal("INSERT INTO T (Id, Name) VALUES (@pPKValue, @Name)", insert.CommandText);
            var update = new SqlCommand("UPDATE T SET Id = @IdS WHERE Id = @IdW");
            // In an UPDATE, only the SET parameter (@IdS) is replaced; the WHERE parameter @IdW
            // stays.
            update.BindAnIdentityParameter("Id", "@New");
            Assert.Equal("UPDATE T SET Id = @New WHERE Id = @IdW", update.CommandText);

            var select = new SqlCommand("SELECT T.A, L.B, L.C\nFROM T\nJOIN L ON L.Id = T.LId");
            // Drops the select-list columns that belong to the joined alias L. The lines come back
            // joined by "\r\n" with a leading line break.
            select.RemoveJoinedTableColumsFromSelectString();
            Assert.Equal("\r\nSELECT T.A\r\nFROM T\r\nJOIN L ON L.Id = T.LId", select.CommandText);
        }

        [Fact]
        public void WhereBuilder_WritesEachClauseWithItsParameter()
        {
            var p = new SqlParameter("@A", 1);
            var cmd = new SqlCommand("SELECT * FROM T").Where().Equal("A", p).And().Or("B", new SqlParameter("@B", 2), "C", new SqlParameter("@C", 3))
                .And().GreaterThenOrEqual("D", new SqlParameter("@D", 4)).And().LessThenOrEqual("E", new SqlParameter("@E", 5))
                .And().Like("F", new SqlParameter("@F", "x"), LikeParams.Include).And().In("G", "'1','2'").And().NotEqual("A", p)
                .GroupBy(new List<string> { "A", "B" });
            // The count of 8 covers @A once (though used twice), @B through @F, and the two
            // parameters built from the IN list. The quotes are stripped from the IN values.
            Assert.Equal("SELECT * FROM T WHERE  (A = @A)  AND  ((B = @B) OR (C = @C))  AND  (D >= @D)  AND  (E <= @E)  AND  (F LIKE '%' + @F + '%')  AND  (G IN (@pIn6,@pIn7))  AND  (A <> @A)   GROUP BY A,B",
                cmd.CommandText);
            Assert.Equal(8, cmd.Parameters.Count);
            Assert.Equal(new object[] { "1", "2" }, new[] { cmd.Parameters["@pIn6"].Value, cmd.Parameters["@pIn7"].Value });

            var starts = new SqlCommand("SELECT 1").Where().Like("F", new SqlParameter("@F", "x"), LikeParams.StartWith);
            // StartWith adds the wildcard only after the parameter.
            Assert.EndsWith("(F LIKE  @F + '%') ", starts.CommandText);
        }

        [Fact]
        public void CreateSqlParameter_TurnsNullIntoDbNull()
        {
            // A null value becomes DBNull.Value, and a given size is kept with the type.
            Assert.Equal(DBNull.Value, SqlParameterBuilder.CreateSqlParameter("@A", SqlDbType.Int, null).Value);
            SqlParameter sized = SqlParameterBuilder.CreateSqlParameter("@B", SqlDbType.NVarChar, "abc", 10);
            Assert.Equal(new object[] { "abc", 10, SqlDbType.NVarChar }, new object[] { sized.Value, sized.Size, sized.SqlDbType });
        }
    }
}
