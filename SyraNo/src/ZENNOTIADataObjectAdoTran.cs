using System;
using System.Data;
using System.Data.Common;

using SyraNo;

namespace SyraNo
{
    /// <summary>
    /// Query processing class for ZENNOTIA methodology between database and application layer.
    /// This class is specialized at ADO.Net Transactions.
    /// </summary>
    public partial class ZENNOTIADataObjectAdoTran : DataObjectHelper
    {
        /// <summary>
        /// One SQL Server connection and transaction per instance. Every Execute and GetRecords
        /// call shares them until Commit or Rollback.
        /// </summary>
        private System.Data.SqlClient.SqlConnection oCn;
        private System.Data.SqlClient.SqlTransaction oTran;


        /// <summary>
        /// Returns an instance of ZENNOTIADataObjectAdoTran class
        /// </summary>
        public static ZENNOTIADataObjectAdoTran Instance()
        {
            return new ZENNOTIADataObjectAdoTran();
        }

        /// <summary>
        /// Returns an instance of ZENNOTIADataObjectAdoTran class depending on the specified parameters.
        /// </summary>
        /// <param name="pDefaultDB">Default database name, if it is already overridden in the connection string.</param>
        /// <returns>An instance of ZENNOTIADataObjectAdoTran</returns>
        public static ZENNOTIADataObjectAdoTran Instance(string pDefaultDB)
        {
            return new ZENNOTIADataObjectAdoTran(pDefaultDB);
        }

        /// <summary>
        /// Returns an instance of ZENNOTIADataObjectAdoTran class depending on the specified parameters.
        /// </summary>
        /// <param name="pDefaultDB">Default database name, if it is already overridden in the connection string.</param>
        /// <param name="pConnectionStringName">Connection string name</param>
        /// <returns>An instance of ZENNOTIADataObjectAdoTran</returns>
        public static ZENNOTIADataObjectAdoTran Instance(string pDefaultDB, string pConnectionStringName)
        {
            return new ZENNOTIADataObjectAdoTran(pDefaultDB, pConnectionStringName);
        }




        /// <summary>
        /// Initializes a new instance of the <see cref="ZENNOTIADataObjectAdoTran"/> class.
        /// </summary>
        public ZENNOTIADataObjectAdoTran()
            : base()
        {
            UseDefaultCnnStr = true;
            ConnectionStringName = ConnectionStringName;

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZENNOTIADataObjectAdoTran"/> class.
        /// </summary>
        /// <param name="pDefaultDB">A string value for default Database name.</param>
        public ZENNOTIADataObjectAdoTran(string pDefaultDB)
            : this()
        {
            UseDefaultCnnStr = true;
            DefaultDB = pDefaultDB;
            ConnectionStringName = ConnectionStringName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZENNOTIADataObjectAdoTran"/> class.
        /// </summary>
        /// <param name="pDefaultDB">A string value for default Database name.</param>
        /// <param name="pConnectionStringName">A string value for Connection string name.</param>
        public ZENNOTIADataObjectAdoTran(string pDefaultDB, string pConnectionStringName)
            : this()
        {
            if (ConnectionStringName != pConnectionStringName)
            {
                UseDefaultCnnStr = false;
            }
            else
            {
                UseDefaultCnnStr = true;
            }

            DefaultDB = pDefaultDB;

            ConnectionStringName = pConnectionStringName;
        }

        /// <summary>
        /// Begins the transaction.
        /// </summary>
        public void BeginTransaction()
        {
            // Defaults to ReadCommitted.
            this.BeginTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// Begins the transaction.
        /// </summary>
        /// <param name="pIsolationLevel">The p isolation level.</param>
        public void BeginTransaction(IsolationLevel pIsolationLevel)
        {
            // While a transaction is open, nothing happens. A second call neither starts a new
            // transaction nor changes the isolation level.
            if (oCn == null)
            {
                string cnnStr = string.Empty;
                if (!UseDefaultCnnStr || DefaultConnStr == string.Empty)
                {
                    cnnStr = DataServiceUtil.GetConnStr(ConnectionStringName);
                    if (UseDefaultCnnStr) DefaultConnStr = cnnStr;
                }
                else
                {
                    cnnStr = DefaultConnStr;
                }

                // This always builds a SqlConnection, whatever the DbType setting.
                cnnStr = AddInitialCatalog(cnnStr);

                oCn = new System.Data.SqlClient.SqlConnection(cnnStr);
                oCn.Open();
                oTran = oCn.BeginTransaction(pIsolationLevel);
            }
        }


        /// <summary>
        /// Commits the transaction.
        /// </summary>
        public void CommitTransaction()
        {
            try
            {
                // SqlTransaction.Connection becomes null once the transaction is committed or
                // rolled back, so a repeated Commit or Rollback is skipped.
                if (oTran != null && oTran.Connection != null)
                {
                    oTran.Commit();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The connection is closed even when Commit throws, and forgotten, so a later
                // BeginTransaction opens a new one.
                if (oCn != null)
                {
                    oCn.Close();
                    oCn = null;
                }
            }
        }

        /// <summary>
        /// Rollbacks the transaction.
        /// </summary>
        public void RollbackTransaction()
        {
            try
            {
                if (oTran != null && oTran.Connection != null)
                {
                    oTran.Rollback();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The connection is closed even when Rollback throws.
                if (oCn != null)
                {
                    oCn.Close();
                    oCn = null;
                }
            }
        }

        /// <summary>
        /// Executes the non query statement.
        /// </summary>
        /// <param name="pCommand">Input Command.</param>
        /// <returns>The number of <s>rows</s> records affected.</returns>
        public int ExecuteNonQueryStatement(DbCommand pCommand)
        {
            return this.ExecuteNonQueryStatement(pCommand, false);
        }

        /// <summary>
        /// Executes the non query statement.
        /// </summary>
        /// <param name="pCommand">A DbCommand object.</param>
        /// <param name="pWriteLog">if set to <c>true</c> [p write log].</param>
        /// <returns>The number of <s>rows</s> records affected.</returns>
        public int ExecuteNonQueryStatement(DbCommand pCommand, bool pWriteLog)
        {
            // BeginTransaction must have run first, or oCn and oTran are null here. The read-only
            // check sits outside the try, so its exception reaches the caller directly.
            IsPageReadOnly(pCommand);

            try
            {
                if (pWriteLog)
                {
                    // No AddTransaction step here, because oTran already covers the merged log
                    // statement.
                    WriteAdHocQueryLog(pCommand);
                }

                SetOtherCommandProperties(pCommand);
                pCommand.Connection = oCn;
                // The connection is not closed after the call; it stays open for the next
                // statement until Commit or Rollback.
                pCommand.Transaction = oTran;

                return pCommand.ExecuteNonQuery();
            }
            catch (Exception exp)
            {
                HandleException(exp, pCommand);
                return 0;
            }
        }

        /// <summary>
        /// Executes the scalar statement.
        /// </summary>
        /// <param name="pCommand">A DbCommand object.</param>
        /// <returns>the first column of the first row in the result set, or a null reference if the result set is empty</returns>
        public object ExecuteScalarStatement(DbCommand pCommand)
        {
            // This uses the open transaction from BeginTransaction, and the connection stays open
            // afterwards.
            IsPageReadOnly(pCommand);

            try
            {
                SetOtherCommandProperties(pCommand);
                pCommand.Connection = oCn;
                pCommand.Transaction = oTran;

                return pCommand.ExecuteScalar();
            }
            catch (Exception exp)
            {
                HandleException(exp, pCommand);
                return null;
            }
        }

        /// <summary>
        /// Gets the records to data table.
        /// </summary>
        /// <param name="pDataTable">Filled data table object. </param>
        /// <param name="pCommand">A DbCommand object.</param>
        public void GetRecords(DataTable pDataTable, DbCommand pCommand)
        {
            // This reads inside the open transaction, so it sees the transaction's own uncommitted
            // changes.
            IsPageReadOnly(pCommand);

            try
            {
                SetOtherCommandProperties(pCommand);
                pCommand.Connection = oCn;
                pCommand.Transaction = oTran;

                DataObjectAdapter.GetDataAdapter(pCommand).Fill(pDataTable);
                DataServiceUtil.SetTableName(pDataTable);
            }
            catch (Exception exp)
            {
                HandleException(exp, pCommand);
            }
        }

        /// <summary>
        /// Gets the records to data set.
        /// </summary>
        /// <param name="pDataSet">Filled data set object.</param>
        /// <param name="pCommand">A DbCommand object.</param>
        public void GetRecords(DataSet pDataSet, DbCommand pCommand)
        {
            IsPageReadOnly(pCommand);

            try
            {
                SetOtherCommandProperties(pCommand);
                pCommand.Connection = oCn;
                pCommand.Transaction = oTran;

                DataObjectAdapter.GetDataAdapter(pCommand).Fill(pDataSet);
                DataServiceUtil.SetTableName(pDataSet);
            }
            catch (Exception exp)
            {
                HandleException(exp, pCommand);
            }
        }


        #region Core Functions

        /// <summary>
        /// Writes the ad hoc query log.
        /// </summary>
        /// <param name="pCommand">The <c>DbCommand</c> object to be logged.</param>
        private void WriteAdHocQueryLog(DbCommand pCommand)
        {
            // The log command is merged into pCommand, so it runs and commits or rolls back with
            // the statement.
            DbCommand oAdHocLogComm = ZENNOTIALog.Instance().GetAdHocQueryLogCommand(pCommand.Parameters);
            ZENNOTIAUtil.MergeCommands(pCommand, oAdHocLogComm);
        }
        #endregion
    }
}
