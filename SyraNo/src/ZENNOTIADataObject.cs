using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

using SyraNo;

namespace SyraNo
{
    /// <summary>
    /// Query processing class for ZENNOTIA methodology between database and application layer.
    /// </summary>
    public partial class ZENNOTIADataObject : DataObjectHelper
    {
        /// <summary>
        /// Returns an instance of ZENNOTIADataObject class
        /// </summary>
        public static ZENNOTIADataObject Instance()
        {
            // Each call returns a new object; instances share nothing through this factory.
            return new ZENNOTIADataObject();
        }

        /// <summary>
        /// Returns an instance of ZENNOTIADataObject class depending on the specified parameters.
        /// </summary>
        /// <param name="pDefaultDB">Default database name, if it is already overridden in the connection string.</param>
        /// <returns>An instance of ZENNOTIADataObject</returns>
        public static ZENNOTIADataObject Instance(string pDefaultDB)
        {
            return new ZENNOTIADataObject(pDefaultDB);
        }

        /// <summary>
        /// Returns an instance of ZENNOTIADataObject class depending on the specified parameters.
        /// </summary>
        /// <param name="pDefaultDB">Default database name, if it is already overridden in the connection string.</param>
        /// <param name="pConnectionStringName">Connection string name</param>
        /// <returns>An instance of ZENNOTIADataObject</returns>
        public static ZENNOTIADataObject Instance(string pDefaultDB, string pConnectionStringName)
        {
            return new ZENNOTIADataObject(pDefaultDB, pConnectionStringName);
        }



        /// <summary>
        /// Initializes a new instance of the <see cref="ZENNOTIADataObject"/> class.
        /// </summary>
        public ZENNOTIADataObject()
 : base()
        {
            UseDefaultCnnStr = true;
            ConnectionStringName = ConnectionStringName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZENNOTIADataObject"/> class.
        /// </summary>
        /// <param name="pDefaultDB">A string value for default Database name.</param>
        public ZENNOTIADataObject(string pDefaultDB)
            : this()
        {
            UseDefaultCnnStr = true;
            DefaultDB = pDefaultDB;
            ConnectionStringName = ConnectionStringName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZENNOTIADataObject"/> class.
        /// </summary>
        /// <param name="pDefaultDB">A string value for default Database name.</param>
        /// <param name="pConnectionStringName">A string value for Connection string name.</param>
        public ZENNOTIADataObject(string pDefaultDB, string pConnectionStringName)
            : this()
        {
            // The comparison must run before the name is overwritten below. A name that differs
            // from the default one turns off, for this object only, reuse of the cached default
            // connection string.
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
        /// Executes the non query statement.
        /// It contains the name of the procedure, if there are input parameters as well.
        /// </summary>
        /// <param name="pProcedureName">Name of the procedure.</param>
        /// <param name="pParameters">The parameters.</param>
        /// <returns>The number of <s>rows</s> records affected.</returns>
        public int ExecuteNonQueryStatement(string pProcedureName, Dictionary<string, object> pParameters)
        {
            // Each dictionary entry becomes one input parameter, with its key as the name. A null
            // dictionary runs the procedure with no parameters.
            DbCommand Comm = DataObjectAdapter.GetCommand();
            Comm.CommandText = pProcedureName;
            Comm.CommandType = CommandType.StoredProcedure;

            if (pParameters != null)
            {
                foreach (KeyValuePair<string, object> oPair in pParameters)
                {
                    DataObjectAdapter.AddParameter(Comm, oPair.Key, oPair.Value);
                }
            }

            return this.ExecuteNonQueryStatement(Comm);
        }

        /// <summary>
        /// Executes the non query statement.
        /// It contains the name of the procedure, if there are input parameters as well.
        /// </summary>
        /// <param name="pProcedureName">Name of the procedure.</param>
        /// <param name="pParameter">The parameter.</param>
        /// <returns>The number of <s>rows</s> records affected.</returns>
        public int ExecuteNonQueryStatement(string pProcedureName, DbParameter pParameter)
        {
            // A null parameter runs the procedure with no parameters.
            DbCommand Comm = DataObjectAdapter.GetCommand();
            Comm.CommandText = pProcedureName;
            Comm.CommandType = CommandType.StoredProcedure;

            if (pParameter != null)
            {
                DataObjectAdapter.AddParameter(Comm, pParameter);
            }

            return this.ExecuteNonQueryStatement(Comm);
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
        /// <param name="pIsTransactional">if set to <c>true</c> [p is transactional].</param>
        /// <returns>The number of <s>rows</s> records affected.</returns>
        public int ExecuteNonQueryStatement(DbCommand pCommand, bool pIsTransactional)
        {
            return this.ExecuteNonQueryStatement(pCommand, pIsTransactional, false);
        }

        /// <summary>
        /// Executes the non query statement.
        /// </summary>
        /// <param name="pCommand">A DbCommand object.</param>
        /// <param name="pIsTransactional">if set to <c>true</c> [p is transactional].</param>
        /// <param name="pWriteLog">if set to <c>true</c> [p write log].</param>
        /// <returns>The number of <s>rows</s> records affected.</returns>
        public int ExecuteNonQueryStatement(DbCommand pCommand, bool pIsTransactional, bool pWriteLog)
        {
            // Opens a fresh connection for this one statement and closes it in finally, even on
            // failure.
            DbConnection cn = null;
            try
            {
                // Commands that IsTableExceptionLog accepts skip the read-only check. For all
                // others, a read-only page or process throws NoAuthorizationForIUD. Because that
                // check is inside the try, its exception goes through HandleException like any
                // other failure.
                if (!ZENNOTIAUtil.IsTableExceptionLog(pCommand.CommandText))
                {
                    if (PageOrProcessReadOnly == true)
                    {
                        throw new ApplicationException(NoAuthorizationForIUD);
                    }
                }

                // The log command is merged into pCommand before any transaction wrapping, so the
                // log write runs in the same batch as the statement.
                if (pWriteLog)
                {
                    WriteAdHocQueryLog(pCommand, pIsTransactional);
                }

                // WriteAdHocQueryLog already adds the transaction when pIsTransactional is true.
                // Skipping this step when logging prevents wrapping the command twice.
                if (pIsTransactional && pWriteLog == false)
                {
                    ZENNOTIAUtil.AddTransaction(pCommand);
                }

                SetOtherCommandProperties(pCommand);
                cn = GetDbConnection();
                pCommand.Connection = cn;
                // The command timeout is taken from the connection's connect timeout. For example,
                // "Connect Timeout=30" allows each command 30 seconds.
                pCommand.CommandTimeout = cn.ConnectionTimeout;

                return pCommand.ExecuteNonQuery();
            }
            catch (Exception exp)
            {
                HandleException(exp, pCommand);

                // If HandleException returns, the caller gets 0, the same result as a statement
                // that touched no rows.
                return 0;
            }
            finally
            {
                if (cn != null)
                    cn.Close();
            }
        }

        /// <summary>
        /// Executes the scalar statement.
        /// It contains the name of the procedure, if there are input parameters as well.
        /// </summary>
        /// <param name="pProcedureName">Name of the procedure.</param>
        /// <param name="pParameters">The parameters.</param>
        /// <returns>the first column of the first row in the result set, or a null reference if the result set is empty</returns>
        public object ExecuteScalarStatement(string pProcedureName, Dictionary<string, object> pParameters)
        {
            DbCommand Comm = DataObjectAdapter.GetCommand();
            Comm.CommandText = pProcedureName;
            Comm.CommandType = CommandType.StoredProcedure;

            if (pParameters != null)
            {
                foreach (KeyValuePair<string, object> oPair in pParameters)
                {
                    DataObjectAdapter.AddParameter(Comm, oPair.Key, oPair.Value);
                }
            }

            return this.ExecuteScalarStatement(Comm);
        }

        /// <summary>
        /// Executes the scalar statement.
        /// It contains the name of the procedure, if there are input parameters as well.
        /// </summary>
        /// <param name="pProcedureName">Name of the procedure.</param>
        /// <param name="pParameter">The parameter.</param>
        /// <returns>the first column of the first row in the result set, or a null reference if the result set is empty</returns>
        public object ExecuteScalarStatement(string pProcedureName, DbParameter pParameter)
        {
            DbCommand Comm = DataObjectAdapter.GetCommand();
            Comm.CommandText = pProcedureName;
            Comm.CommandType = CommandType.StoredProcedure;

            if (pParameter != null)
            {
                DataObjectAdapter.AddParameter(Comm, pParameter);
            }

            return this.ExecuteScalarStatement(Comm);
        }

        /// <summary>
        /// Executes the scalar statement.
        /// </summary>
        /// <param name="pCommand">A DbCommand object.</param>
        /// <returns>the first column of the first row in the result set, or a null reference if the result set is empty</returns>
        public object ExecuteScalarStatement(DbCommand pCommand)
        {
            return this.ExecuteScalarStatement(pCommand, false);
        }

        /// <summary>
        /// Executes the scalar statement.
        /// </summary>
        /// <param name="pCommand">A DbCommand object.</param>
        /// <param name="pIsTransactional">if set to <c>true</c> [p is transactional].</param>
        /// <returns>the first column of the first row in the result set, or a null reference if the result set is empty</returns>
        public object ExecuteScalarStatement(DbCommand pCommand, bool pIsTransactional)
        {
            // Unlike the non-query path, this method does no read-only check and writes no ad-hoc
            // log.
            DbConnection cn = null;
            try
            {
                if (pIsTransactional)
                {
                    ZENNOTIAUtil.AddTransaction(pCommand);
                }

                SetOtherCommandProperties(pCommand);
                cn = GetDbConnection();
                pCommand.Connection = cn;
                pCommand.CommandTimeout = cn.ConnectionTimeout;

                return pCommand.ExecuteScalar();
            }
            catch (Exception exp)
            {
                HandleException(exp, pCommand);
                // If HandleException returns, null comes back, the same as an empty result set.
                return null;
            }
            finally
            {
                if (cn != null)
                    cn.Close();
            }
        }

        /// <summary>
        /// Gets the records to data table.
        /// It contains the name of the procedure, if there are input parameters as well.
        /// </summary>
        /// <param name="pDataTable">Filled data table object. </param>
        /// <param name="pProcedureName">Name of the procedure.</param>
        /// <param name="pParameters">The parameters.</param>
        public void GetRecords(DataTable pDataTable, string pProcedureName, Dictionary<string, object> pParameters)
        {
            DbCommand Comm = DataObjectAdapter.GetCommand();
            Comm.CommandText = pProcedureName;
            Comm.CommandType = CommandType.StoredProcedure;

            if (pParameters != null)
            {
                foreach (KeyValuePair<string, object> oPair in pParameters)
                {
                    DataObjectAdapter.AddParameter(Comm, oPair.Key, oPair.Value);
                }
            }

            this.GetRecords(pDataTable, Comm);
        }

        /// <summary>
        /// Gets the records to data table.
        /// It contains the name of the procedure, if there are input parameters as well.
        /// </summary>
        /// <param name="pDataTable">Filled data table object. </param>
        /// <param name="pProcedureName">Name of the procedure.</param>
        /// <param name="pParameter">The parameter.</param>
        public void GetRecords(DataTable pDataTable, string pProcedureName, DbParameter pParameter)
        {
            DbCommand Comm = DataObjectAdapter.GetCommand();
            Comm.CommandText = pProcedureName;
            Comm.CommandType = CommandType.StoredProcedure;

            if (pParameter != null)
            {
                DataObjectAdapter.AddParameter(Comm, pParameter);
            }

            this.GetRecords(pDataTable, Comm);
        }

        /// <summary>
        /// Gets the records to data table.
        /// </summary>
        /// <param name="pDataTable">Filled data table object. </param>
        /// <param name="pCommand">A DbCommand object.</param>
        public void GetRecords(DataTable pDataTable, DbCommand pCommand)
        {
            // IsPageReadOnly runs outside the try, so anything it throws reaches the caller
            // without HandleException and before any connection is opened.
            IsPageReadOnly(pCommand);

            DbConnection cn = null;
            try
            {
                SetOtherCommandProperties(pCommand);
                cn = GetDbConnection();
                pCommand.Connection = cn;
                pCommand.CommandTimeout = cn.ConnectionTimeout;

                DataObjectAdapter.GetDataAdapter(pCommand).Fill(pDataTable);
                // This gives the table a name if it is still unnamed after the fill.
                DataServiceUtil.SetTableName(pDataTable);
            }
            catch (Exception exp)
            {
                HandleException(exp, pCommand);
            }
            finally
            {
                if (cn != null)
                    cn.Close();
            }
        }

        /// <summary>
        /// Gets the records to data set.
        /// It contains the name of the procedure, if there are input parameters as well.
        /// </summary>
        /// <param name="pDataSet">Filled data set object.</param>
        /// <param name="pProcedureName">Name of the procedure.</param>
        /// <param name="pParameters">The parameters.</param>
        public void GetRecords(DataSet pDataSet, string pProcedureName, Dictionary<string, object> pParameters)
        {
            DbCommand Comm = DataObjectAdapter.GetCommand();
            Comm.CommandText = pProcedureName;
            Comm.CommandType = CommandType.StoredProcedure;

            if (pParameters != null)
            {
                foreach (KeyValuePair<string, object> oPair in pParameters)
                {
                    DataObjectAdapter.AddParameter(Comm, oPair.Key, oPair.Value);
                }
            }

            this.GetRecords(pDataSet, Comm);
        }

        /// <summary>
        /// Gets the records to data set.
        /// It contains the name of the procedure, if there are input parameters as well.
        /// </summary>
        /// <param name="pDataSet">Filled data set object.</param>
        /// <param name="pProcedureName">Name of the procedure.</param>
        /// <param name="pParameter">The parameter.</param>
        public void GetRecords(DataSet pDataSet, string pProcedureName, DbParameter pParameter)
        {
            DbCommand Comm = DataObjectAdapter.GetCommand();
            Comm.CommandText = pProcedureName;
            Comm.CommandType = CommandType.StoredProcedure;

            if (pParameter != null)
            {
                DataObjectAdapter.AddParameter(Comm, pParameter);
            }

            this.GetRecords(pDataSet, Comm);
        }

        /// <summary>
        /// Gets the records to data set.
        /// </summary>
        /// <param name="pDataSet">Filled data set object.</param>
        /// <param name="pCommand">A DbCommand object.</param>
        public void GetRecords(DataSet pDataSet, DbCommand pCommand)
        {
            // IsPageReadOnly runs outside the try, so anything it throws reaches the caller
            // directly, before any connection is opened.
            IsPageReadOnly(pCommand);

            DbConnection cn = null;
            try
            {
                SetOtherCommandProperties(pCommand);
                cn = GetDbConnection();
                pCommand.Connection = cn;
                pCommand.CommandTimeout = cn.ConnectionTimeout;

                DataObjectAdapter.GetDataAdapter(pCommand).Fill(pDataSet);
                // Unnamed tables get 1-based names by position, so an unnamed third table becomes
                // "Table3".
                DataServiceUtil.SetTableName(pDataSet);
            }
            catch (Exception exp)
            {
                HandleException(exp, pCommand);
            }
            finally
            {
                if (cn != null)
                    cn.Close();
            }
        }

        #region Core Functions
        /// <summary>
        /// Gets the DB connection for the active provider
        /// </summary>
        /// <returns>Suitable <c>DbConnection</c> object</returns>
        private DbConnection GetDbConnection()
        {
            string cnnStr = string.Empty;

            // With the default string in use, the configured string is read once and reused on
            // later calls. Otherwise the object's own string is read on every call and
            // DefaultConnStr is left alone.
            if (!UseDefaultCnnStr || DefaultConnStr == string.Empty)
            {
                cnnStr = DataServiceUtil.GetConnStr(ConnectionStringName);
                if (UseDefaultCnnStr) DefaultConnStr = cnnStr;
            }
            else
            {
                cnnStr = DefaultConnStr;
            }

            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                // Only the SQL Server branch opens the connection here. The Oracle connection
                // comes as ZENNOTIAOracle returns it.
                cnnStr = AddInitialCatalog(cnnStr);

                #region Microsoft Sql Server
                SqlConnection myConnection = new SqlConnection(cnnStr);
                myConnection.Open();
                return myConnection;
                #endregion
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                cnnStr = AddDataSource(cnnStr);

                #region Oracle

                return ZENNOTIAOracle.GetDbConnection(cnnStr);
                #endregion
            }
            else
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
        }

        /// <summary>
        /// Writes an ad-hoc query to database log.
        /// </summary>
        /// <param name="pCommand">A <c>DbCommand</c> instance.</param>
        /// <param name="pIsTransactional">if set to<c>>true</c>, is the process transactional or not.</param>
        /// <param name="pFullAdHocQueryLogTableName">Full name of the ad hoc query log table, if specified.
        /// Otherwise, from ZENNOTIACommon.AdHocQueryLogTableName
        /// </param>
        protected void WriteAdHocQueryLog(DbCommand pCommand, bool pIsTransactional, string pFullAdHocQueryLogTableName = "")
        {
            // An empty or null table name keeps ZENNOTIALog's own table name.
            ZENNOTIALog zennotiaLog = new ZENNOTIALog();
            if (!string.IsNullOrEmpty(pFullAdHocQueryLogTableName))
            {
                zennotiaLog.FullAdHocQueryLogTableName = pFullAdHocQueryLogTableName;
            }

            DbCommand adHocLogCommand = zennotiaLog.GetAdHocQueryLogCommand(pCommand.Parameters);

            ZENNOTIAUtil.MergeCommands(pCommand, adHocLogCommand);

            // The transaction wraps the command after the merge, so the log insert is inside the
            // transaction.
            if (pIsTransactional)
            {
                ZENNOTIAUtil.AddTransaction(pCommand);
            }
        }
        #endregion
    }
}
