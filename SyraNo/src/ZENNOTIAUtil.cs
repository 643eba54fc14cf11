/*
 * Static extension methods that rewrite a DbCommand's text and parameters before it runs, in SQL
 * Server or Oracle syntax. They merge commands into one batch, suffix parameter names, wrap text
 * in a transaction, turn equality conditions into IN lists, add comparison guards, append identity
 * retrieval and normalize whitespace. Most of them change the command in place, so the order of
 * calls decides the final text. Methods that branch on DataServiceUtil.DatabaseType() throw
 * ApplicationException for any other database type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace SyraNo
{
    public static class ZENNOTIAUtil
    {
        public static void MergeCommands(this DbCommand pToCmd, DbCommand pFromCmd)
        {
            // The texts are joined with "; ", so "A" and "B" become "A; B" in pToCmd.
            pToCmd.CommandText += string.Format("; {0}", pFromCmd.CommandText);
            MergeCommandPrms(pToCmd, pFromCmd);
        }

        public static void MergeCommandPrms(this DbCommand pToCmd, DbCommand pFromCmd)
        {
            // The parameters are copied out and the source collection is cleared before adding
            // them, because a SqlParameter can belong to only one collection at a time. Afterwards
            // pFromCmd has no parameters.
            var prms = new DbParameter[pFromCmd.Parameters.Count];
            pFromCmd.Parameters.CopyTo(prms, 0);
            pFromCmd.Parameters.Clear();
            pToCmd.Parameters.AddRange(prms);
        }

        public static void MergeLists<T>(this List<T> pToCmd, List<T> pFromCmd)
        {
            // The source list is left unchanged, and both lists then hold the same items.
            pToCmd.AddRange(pFromCmd);
        }
        
        public static DbCommand ChangeParameterNames(this DbCommand pCmd, int pIndex)
        {
            // The index becomes the suffix, so 2 turns "@pId" into "@pId2".
            return pCmd.ChangeParameterNames(pIndex.ToString());
        }

        public static DbCommand ChangeParameterNames(this DbCommand pCmd, string pSuffix)
        {
            string cmdText = pCmd.CommandText;
            // Each name is replaced in the text while it still holds the old name, and the
            // parameter is renamed afterwards. With suffix "1", "@pId" becomes "@pId1" in both
            // places. The same command object is changed and returned.
            for (int i=0; i<pCmd.Parameters.Count; i++)
            {
                cmdText = Utility.ReplaceWholeWord(cmdText,
                                                   pCmd.Parameters[i].ParameterName,
                                                   pCmd.Parameters[i].ParameterName + pSuffix);
                pCmd.Parameters[i].ParameterName = pCmd.Parameters[i].ParameterName + pSuffix;
            }
            pCmd.CommandText = cmdText;
            return pCmd;
        }

        public static List<DbCommand> ChangeParameterNames(this List<DbCommand> pCmd, int pIndex)
        {
            return ChangeParameterNames(pCmd, pIndex.ToString());
        }

        public static List<DbCommand> ChangeParameterNames(this List<DbCommand> pCmd, string pSuffix)
        {
            // The new list holds the same command objects, each renamed in place with the same
            // suffix.
            List<DbCommand> newPkCommands = new List<DbCommand>();
            foreach (DbCommand cmd in pCmd)
            {
                newPkCommands.Add(cmd.ChangeParameterNames(pSuffix));
            }

            return newPkCommands;
        }

        public static DbCommand ChangeIdentityParameterName(this DbCommand pCmd, string pIdentityPrmName, string pSuffix)
        {
            // Only the text is renamed, and the parameters collection is left as it is.
            pCmd.CommandText = Utility.ReplaceWholeWord(pCmd.CommandText, pIdentityPrmName, pIdentityPrmName + pSuffix);

            return pCmd;
        }

        public static void AddTransaction(this DbCommand pCmd)
        {
            string cmdText = string.Empty;
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                // XACT_ABORT ON makes a runtime error roll back the whole transaction, so COMMIT
                // is reached only when every statement succeeds.
                cmdText = @"SET XACT_ABORT ON;
						BEGIN TRAN
									
							{0}
									
						COMMIT			
						";
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                // The Oracle version is an anonymous block that commits at the end, or rolls back
                // and re-raises the error on any exception.
                cmdText = @"BEGIN
									
							{0}
									
							COMMIT;
							EXCEPTION WHEN OTHERS THEN ROLLBACK; RAISE;
						END;
						";
            }
            else
            {
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
            }

            pCmd.CommandText = string.Format(cmdText, pCmd.CommandText);
        }

        public static string ToSqlOperator(this DbComparisonOperators pItemName)
        {
            switch (pItemName)
            {
                case DbComparisonOperators.Equal :
                    return "=";
                case DbComparisonOperators.NotEqual :
                    return "<>";
                case DbComparisonOperators.Greater :
                    return ">";
                case DbComparisonOperators.GreaterOrEqual :
                    return ">=";
                case DbComparisonOperators.Smaller :
                    return "<";
                case DbComparisonOperators.SmallerOrEqual :
                    return "<=";
                case DbComparisonOperators.Like :
                    return "LIKE";
                case DbComparisonOperators.NotLike :
                    return "NOT LIKE";
                case DbComparisonOperators.IsNull :
                    return "IS NULL";
                case DbComparisonOperators.IsNotNull :
                    return "IS NOT NULL";
                default:
                    // Any operator not listed maps to an empty string.
                    return string.Empty;
            }
        }

        public static void ConvertSqlComparisonOperatorToIN(this DbCommand pCmd, string pParameterName, string pValueList, CrudTypes pCrudType)
        {
            // Update commands name the condition parameter with a trailing W. For column "Id", an
            // Update turns "Id = @IdW" into "Id IN (1,2)" for the list "1,2", and "@IdW" is
            // removed. pValueList is placed in the text as given.
            string previousPrmName = pCrudType == CrudTypes.Update ? string.Format("@{0}W", pParameterName) : string.Format("@{0}", pParameterName);
            string originalCondString = string.Format("{0} = {1}", pParameterName, previousPrmName);
            string newCondString = string.Format("{0} IN ({1})", pParameterName, pValueList);

            pCmd.CommandText = Utility.ReplaceWholeWord(pCmd.CommandText, originalCondString, newCondString);
            pCmd.Parameters.RemoveAt(previousPrmName);
        }

        public static void ConvertSqlComparisonOperatorToNOTIN(this DbCommand pCmd, string pParameterName, string pValueList, CrudTypes pCrudType)
        {
            string previousPrmName = pCrudType == CrudTypes.Update ? string.Format("@{0}W", pParameterName) : string.Format("@{0}", pParameterName);
            string originalCondString = string.Format("{0} = {1}", pParameterName, previousPrmName);
            string newCondString = string.Format("{0} NOT IN ({1})", pParameterName, pValueList);

            pCmd.CommandText = Utility.ReplaceWholeWord(pCmd.CommandText, originalCondString, newCondString);
            pCmd.Parameters.RemoveAt(previousPrmName);
        }

        public static void UseToCompare(this DbCommand pCmd, DbComparisonOperators pCompOperator, string pCompValue, string pReturnMessage)
        {
            // The existing text becomes the left side of the IF, so it must be a scalar
            // expression. For example "SELECT COUNT(*) FROM T" with Greater and "0" gives IF
            // ((SELECT COUNT(*) FROM T) > 0), which raises severity 17 and returns. This is T-SQL
            // syntax only.
            string newCommandText = @" IF (({0}) {1} {2})
								BEGIN
									DECLARE @pReturnMsg VARCHAR(MAX) = 'ZENNOTIAErr: {3} ';
									RAISERROR (@pReturnMsg ,17,1)
									RETURN
								END			
						  ";

            // Single quotes are doubled so the message stays inside the T-SQL string literal.
            string safeReturnMessage = (pReturnMessage ?? string.Empty).Replace("'", "''");
            pCmd.CommandText = string.Format(newCommandText, pCmd.CommandText, pCompOperator.ToSqlOperator(), pCompValue, safeReturnMessage);
        }

        public static bool HasIUDCommand(this DbCommand pCmd)
        {
            // IsPageReadOnly uses this check to reject a command while the page or process is
            // read-only.
            return pCmd.CommandText.HasIUDComand();
        }

        public static bool HasIUDComand(this string pInput)
        {
            // The text is upper-cased first, so lower-case keywords are found too. The result is
            // true as soon as any one of the three words is matched.
            string cmdText = pInput.ToUpper();

            if (cmdText.IsContains("INSERT"))
                return true;
            if (cmdText.IsContains("UPDATE"))
                return true;
            if (cmdText.IsContains("DELETE"))
                return true;

            return false;
        }

        public static bool IsTableExceptionLog(this string pInput)
        {
            // The table name is read from the FullExceptionLogTableName app setting on every call.
            return pInput.IsContains(Utility.ReadAppSetting<string>("FullExceptionLogTableName"));
        }

        public static DbParameter GetIdentityValue(this DbCommand pCmd, string pIdentityPrmName, string pPKColumnName = "")
        {
            // The output name is the identity name plus "_NEWID", so "@pPKValue" gives
            // "@pPKValue_NEWID".
            string OutputIDPrmName = string.Format("{0}_NEWID", pIdentityPrmName);
            DbParameter outputParameter = null;
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                // This is done in a way that SCOPE_IDENTITY only used if no identity prm is used.
                if (pCmd.CommandText.IsContains(pIdentityPrmName))
                {
                    // When the text already uses the identity variable, its value is copied.
                    // Otherwise SCOPE_IDENTITY() supplies the key of the last insert in the batch.
                    pCmd.CommandText = string.Format("{0}; SET {1} = {2}", pCmd.CommandText, OutputIDPrmName, pIdentityPrmName);
                }
                else
                {
                    pCmd.CommandText = string.Format("{0}; SET {1} = SCOPE_IDENTITY()", pCmd.CommandText, OutputIDPrmName);
                }
                outputParameter = ((SqlCommand)pCmd).Parameters.AddWithValue(OutputIDPrmName, SqlDbType.Int);
                // The parameter is marked as output so the new key can be read from it after
                // execution.
                outputParameter.Direction = ParameterDirection.Output;

                return outputParameter;
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                string PrefixOptIDVariable = string.Empty;
                string PostfixOptIDVariable = string.Empty;

                // When the identity name already occurs in the text, the block is expected to be
                // opened there, so only its end is added. Either way the key is copied into the
                // returned output parameter.
                if (pCmd.CommandText.IsContains(pIdentityPrmName))
                {
                    PostfixOptIDVariable = string.Format(" RETURNING {0} INTO {1}; :{2} := {1}; END;", pPKColumnName, pIdentityPrmName, OutputIDPrmName);
                }
                else
                {
                    // Without the identity name in the text, a DECLARE ... BEGIN prefix opens the
                    // block and declares the variable. Either way the text must end with an insert
                    // that has no trailing semicolon, because RETURNING is appended directly after
                    // it.
                    PrefixOptIDVariable = string.Format("DECLARE {0} NUMBER; BEGIN ", pIdentityPrmName);
                    PostfixOptIDVariable = string.Format(" RETURNING {0} INTO {1}; :{2} := {1}; END;", pPKColumnName, pIdentityPrmName, OutputIDPrmName);
                }

                pCmd.CommandText = string.Join("", PrefixOptIDVariable, pCmd.CommandText, PostfixOptIDVariable);

                return ZENNOTIAOracle.GetIdentityValue(pCmd, OutputIDPrmName);
            }
            else
            {
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
            }
        }

        public static void RemoveWriteLogTranSentences(this DbCommand pCommandObject)
        {
            pCommandObject.CommandText = pCommandObject.CommandText.RemoveWriteLogTranSentences();
        }

        public static string RemoveWriteLogTranSentences(this string pCommendText)
        {
            // These strip the transaction words that AddTransaction's SQL Server wrapper adds, but
            // SET XACT_ABORT ON stays in the text. The rollback sentence is matched only with
            // exactly this spacing.
            pCommendText = Utility.ReplaceWholeWord(pCommendText, "BEGIN TRAN", string.Empty);
            pCommendText = Utility.ReplaceWholeWord(pCommendText, "COMMIT", string.Empty);
            pCommendText = Utility.ReplaceWholeWord(pCommendText, "IF @@ERROR<>0  BEGIN ROLLBACK RETURN END", string.Empty);

            return pCommendText;
        }

        public static void PrepareCommandText(this DbCommand pCommandObject)
        {
            pCommandObject.CommandText = pCommandObject.CommandText.PrepareCommandText();
        }

        public static string PrepareCommandText(this string pCommandText)
        {
            // Only "\r\n" pairs are replaced, so a lone "\n" stays in the text.
            pCommandText = pCommandText.Trim();
            pCommandText = pCommandText.Replace("\t", " ");
            pCommandText = pCommandText.Replace("\r\n", " ");
            // Above replacements may create some space duplication. So, eliminate them.
            do
            {
                // A single Replace pass leaves "  " from three spaces, so each cleanup repeats
                // until no match is left. For example "A  ;;\t B" becomes "A  ;;  B", then "A ;;
                // B", "A;; B" and finally "A; B".
                pCommandText = pCommandText.Replace("  "," ");
            }
            while (pCommandText.IndexOf("  ") > -1);
            do
            {
                pCommandText = pCommandText.Replace(" ;", ";");
            }
            while (pCommandText.IndexOf(" ;") > -1);
            do
            {
                pCommandText = pCommandText.Replace(";;", ";");
            }
            while (pCommandText.IndexOf(";;") > -1);
            return pCommandText;
        }

        public static List<DbCommand> ToDbCommandList(this List<SqlCommand> pCommandList)
        {
            // The list holds the same command objects, each viewed as DbCommand.
            return pCommandList.ConvertAll<DbCommand>(t => t);
        }


        public static void BindAnIdentityParameter(this DbCommand pCmd, string pColumnName, string pIdentityPrmName)
        {
            // Update texts name the column's parameter with a trailing S. For column "ParentId" in
            // an update, "@ParentIdS" is replaced by the identity name. The "UPDATE" check is
            // case-sensitive.
            string columnNameParam = string.Format("@{0}", pColumnName);
            if (pCmd.CommandText.Contains("UPDATE"))
            {
                columnNameParam = string.Format("@{0}S", pColumnName);
            }
            pCmd.CommandText = Utility.ReplaceWholeWord(pCmd.CommandText, columnNameParam, pIdentityPrmName);
        }
        public static void RemoveJoinedTableColumsFromSelectString(this SqlCommand cmd)
        {
            // Empty lines are dropped, and only the first comma-separated item of the first line
            // is kept. The lines are then rejoined starting from an empty string, so "SELECT A,
            // B.X\nFROM T" becomes "\r\nSELECT A\r\nFROM T".
            string[] commandLines = cmd.CommandText.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] columnsAr = commandLines[0].Split(',');
            commandLines[0] = columnsAr[0];
            string newCmdText = string.Empty;
            for (int i = 0; i < commandLines.Length; i++)
            {
                newCmdText = string.Join("\r\n", newCmdText, commandLines[i]);
            }
            cmd.CommandText = newCmdText;
        }
    }
}
