using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

using SyraNo;

namespace SyraNo
{
    /// <summary>
    /// ZENNOTIABatchProcess class provides long DML processes that needs to execute a lot of DML statements to be executed in a single call.
    /// </summary>
    public class ZENNOTIABatchProcess
    {
        /// <summary>
        /// Returns an instance of ZENNOTIABatchProcess class
        /// </summary>
        public static ZENNOTIABatchProcess Instance()
        {
            return new ZENNOTIABatchProcess();
        }

        /// <summary>
        /// Returns an instance of ZENNOTIABatchProcess class depending on the specified parameter.
        /// </summary>
        /// <param name="pDatabaseName">Database name, in which the execution will be run.</param>
        /// <returns>An instance of ZENNOTIABatchProcess</returns>
        public static ZENNOTIABatchProcess Instance(string pDatabaseName)
        {
            return new ZENNOTIABatchProcess(pDatabaseName);
        }

        /// <summary>
        /// Returns an instance of ZENNOTIABatchProcess class depending on the specified parameter.
        /// </summary>
        /// <param name="pChangeParameterNames">If set to <c>true</c>, [p change parameter names] to avoid duplicate parameter  for the execution.</param>
        /// <returns>An instance of ZENNOTIABatchProcess</returns>
        public static ZENNOTIABatchProcess Instance(bool pChangeParameterNames)
        {
            return new ZENNOTIABatchProcess(pChangeParameterNames);
        }

        /// <summary>
        /// Returns an instance of ZENNOTIABatchProcess class.
        /// </summary>
        /// <param name="pDatabaseName">Database name, in which the execution will be run.</param>
        /// <param name="pChangeParameterNames">If set to <c>true</c>, [p change parameter names] to avoid duplicate parameter  for the execution.</param>
        /// <returns></returns>
        public static ZENNOTIABatchProcess Instance(string pDatabaseName, bool pChangeParameterNames)
        {
            return new ZENNOTIABatchProcess(pDatabaseName, pChangeParameterNames);
        }


        /// <summary>
        /// Parameter renaming is on unless a constructor turns it off.
        /// </summary>
        private string mDefaultDB = string.Empty;
        private bool mChangeParameterNames = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZENNOTIABatchProcess"/> class.
        /// </summary>
        public ZENNOTIABatchProcess()
        {
            ;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZENNOTIABatchProcess"/> class.
        /// </summary>
        /// <param name="pDatabaseName">Database name in which the execution will be run.</param>
        public ZENNOTIABatchProcess(string pDatabaseName)
        {
            this.mDefaultDB = pDatabaseName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZENNOTIABatchProcess"/> class.
        /// </summary>
        /// <param name="pChangeParameterNames">If set to <c>true</c>, [p change parameter names] to avoid duplicate parameter names for the execution.</param>
        public ZENNOTIABatchProcess(bool pChangeParameterNames)
        {
            this.mChangeParameterNames = pChangeParameterNames;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZENNOTIABatchProcess"/> class.
        /// </summary>
        /// <param name="pDatabaseName">Database name in which the execution will be run.</param>
        /// <param name="pChangeParameterNames">If set to <c>true</c>, [p change parameter names] to avoid duplicate parameter names for the execution.</param>
        public ZENNOTIABatchProcess(string pDatabaseName, bool pChangeParameterNames)
        {
            this.mDefaultDB = pDatabaseName;
            this.mChangeParameterNames = pChangeParameterNames;
        }

        /// <summary>
        /// Gets the name of the default DB.
        /// </summary>
        /// <value>The name of the default DB.</value>
        protected string DefaultDB
        {
            get
            {
                // An empty database name falls back to the DefaultDBName app setting.
                if (mDefaultDB == string.Empty)
                {
                    return Utility.ReadAppSetting<string>("DefaultDBName");
                }
                else
                {
                    return this.mDefaultDB;
                }
            }

            set
            {
                this.mDefaultDB = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to change parameter names, to avoid duplicate names in the query.
        /// </summary>
        /// <value>
        /// <c>true</c> if [change parameter names]; otherwise, <c>false</c>.
        /// </value>
        public bool ChangeParameterNames
        {
            get
            {
                return this.mChangeParameterNames;
            }

            set
            {
                this.mChangeParameterNames = value;
            }
        }

        /// <summary>
        /// Gets the maximum number of parameter. Depends on database type !
        /// </summary>
        /// <value>The maximum number of parameter.</value>
        public int MaximumNumberOfParameter
        {
            get
            {
                if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
                {
                    #region Microsoft Sql Server

                    // SQL Server rejects a request with more than 2100 parameters.
                    return 2100; // SQL Server 2005
                    #endregion
                }
                else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
                {
                    #region Oracle

                    return 64000; // Oracle
                    #endregion
                }
                else
                    throw new ApplicationException(DataServiceUtil.UnknownDbType);
            }
        }

        public int Proceed(List<DbCommand> pDbCommand)
        {
            return this.Proceed(pDbCommand, false);
        }

        public int Proceed(List<DbCommand> pDbCommand, bool pIsTransactional)
        {
            // All listed commands run as one text command on one connection.
            DbCommand cmd = DataObjectAdapter.GetCommand();
            this.PrepareCommandObject(pDbCommand, pIsTransactional, cmd);

            ZENNOTIADataObject oDB = new ZENNOTIADataObject(this.mDefaultDB);
            // false here, because PrepareCommandObject has already added the transaction when
            // requested. Passing true would wrap it twice.
            return oDB.ExecuteNonQueryStatement(cmd, false);
        }

        public void Proceed(List<DbCommand> pDbCommand, bool pIsTransactional, DataTable pDt)
        {
            DbCommand cmd = DataObjectAdapter.GetCommand();
            this.PrepareCommandObject(pDbCommand, pIsTransactional, cmd);

            ZENNOTIADataObject oDB = new ZENNOTIADataObject(this.mDefaultDB);
            oDB.GetRecords(pDt, cmd);
        }

        public void Proceed(List<DbCommand> pDbCommand, bool pIsTransactional, ref object pObj)
        {
            DbCommand cmd = DataObjectAdapter.GetCommand();
            this.PrepareCommandObject(pDbCommand, pIsTransactional, cmd);

            ZENNOTIADataObject oDB = new ZENNOTIADataObject(mDefaultDB);
            pObj = oDB.ExecuteScalarStatement(cmd, false);
        }

        public int Proceed(List<DbCommand> pDbCommand, ZENNOTIADataObjectAdoTran pDto)
        {
            DbCommand cmd = DataObjectAdapter.GetCommand();
            // The transaction comes from pDto, so the statements added for logging or the
            // transaction are stripped from the combined command.
            this.PrepareCommandObject(pDbCommand, false, cmd);
            ZENNOTIAUtil.RemoveWriteLogTranSentences(cmd);

            return pDto.ExecuteNonQueryStatement(cmd);
        }

        private void PrepareCommandObject(List<DbCommand> pDbCommand, bool pIsTransactional, DbCommand pCmd)
        {
            // The limit itself is rejected as well. On SQL Server, 2099 parameters pass and 2100
            // throw, before anything is executed or any command is changed, so the caller can
            // split the commands and retry.
            if (pDbCommand.Sum(vCmd => vCmd.Parameters.Count) >=
                MaximumNumberOfParameter)
            {
                throw new ApplicationException(@"The number of parameters has exceeded the limit set ! <br /><br />Possible cause of this condition, may be an intention to process on a lot of records. <br /><br />Please try again reducing the number of records.");
            }

            int i;
            for (i = 0; i < pDbCommand.Count; i++)
            {
                // Renaming must finish before the texts are joined. Otherwise two commands that
                // both use @Id would collide in the combined command.
                this.AdjustParameterNames(pDbCommand[i], i);
            }

            StringBuilder sbCommText = new StringBuilder();
            foreach (DbCommand cmdTemp in pDbCommand)
            {
                // The texts are joined with semicolons and the leading one is trimmed, so "A" and
                // "B" give "A;B". An empty list gives empty text.
                sbCommText.Append(";" + cmdTemp.CommandText);
            }
            pCmd.CommandText = sbCommText.ToString().TrimStart(';');

            DbParameter[] paramTemp;
            foreach (DbCommand cmdTemp in pDbCommand)
            {
                paramTemp = new DbParameter[cmdTemp.Parameters.Count];
                cmdTemp.Parameters.CopyTo(paramTemp, 0);
                // Each parameter is cleared from its source command before being added here,
                // because a parameter can belong to only one collection at a time.
                cmdTemp.Parameters.Clear();
                pCmd.Parameters.AddRange(paramTemp);
            }

            // The transaction is added once, around the whole combined text.
            if (pIsTransactional)
            {
                ZENNOTIAUtil.AddTransaction(pCmd);
            }
        }

        private void AdjustParameterNames(DbCommand pCmd, int pIndex)
        {
            // This changes the names in both the text and the parameters, so the two stay matched.
            if (ChangeParameterNames == false)
                return;

            string comm = pCmd.CommandText;

            for (int i = 0; i < pCmd.Parameters.Count; i++)
            {
                // The command's index is appended to each name. For example, @Id in the command at
                // index 3 becomes @Id3 in both the text and the parameter.
                comm = Utility.ReplaceWholeWord(comm, pCmd.Parameters[i].ParameterName,
                    pCmd.Parameters[i].ParameterName + pIndex.ToString());
                pCmd.Parameters[i].ParameterName = pCmd.Parameters[i].ParameterName + pIndex.ToString();
            }
            pCmd.CommandText = comm;
        }
    }
}
