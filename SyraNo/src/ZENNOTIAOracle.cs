namespace SyraNo
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.OleDb;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.ComponentModel;
    using Oracle.DataAccess.Client;

    /// <summary>
    /// This class simplifies the use of oracle database techonolgy.
    /// </summary>
    internal static class ZENNOTIAOracle
    {
        /// <summary>
        /// this method is performed all oracle specific setting for DB Commands.
        /// </summary>
        /// <param name="pCmd">DB Command</param>
        public static void SetOtherCommandProperties(DbCommand pCmd)
        {
            // Runs before BindByName is set, so any text rewriting by the shared helper happens
            // while the command still uses the provider's default binding mode.
            ZENNOTIAUtil.PrepareCommandText(pCmd);
            ((OracleCommand)pCmd).BindByName = true;
        }

        /// <summary>
        /// this method is performed all oracle specific setting for DB Commands.
        /// </summary>
        /// <param name="pConnString">connection string</param>
        /// <returns>Initialed Oracle Connection</returns>
        public static DbConnection GetDbConnection(string pConnString)
        {
            // The connection is returned already open, and the caller owns it and must close or
            // dispose it. If Open throws, the connection is disposed here.
            DbConnection vConnection = new OracleConnection(pConnString);
            try { vConnection.Open(); }
            catch { vConnection.Dispose(); throw; }
            return vConnection;
        }

        /// <summary>
        /// this method returns Oracle Data Adapter
        /// </summary>
        /// <returns>DbDataAdapter</returns>
        public static DbDataAdapter GetDataAdapter()
        {
            return new OracleDataAdapter();
        }

        /// <summary>
        /// this method returns Oracle Data Adapter
        /// </summary>
        /// <param name="pDbCommand">this parameter is DB Command to create Data Adapter</param>
        /// <returns>DbDataAdapter</returns>
        public static DbDataAdapter GetDataAdapter(this DbCommand pDbCommand)
        {
            // Throws InvalidCastException unless the command is an OracleCommand, for example one
            // built by GetCommand here.
            return new OracleDataAdapter((OracleCommand)pDbCommand);
        }        

        /// <summary>
        /// this method returns Oracle Command Builder
        /// </summary>
        /// <param name="pDataAdapter">this parameter is DB Data Adapter</param>
        /// <returns>DbCommandBuilder</returns>
        public static DbCommandBuilder GetCommandBuilder(this DbDataAdapter pDataAdapter)
        {
            // Needs an OracleDataAdapter. Any other DbDataAdapter fails at this cast.
            return new OracleCommandBuilder((OracleDataAdapter)pDataAdapter);
        }

        #region Parameter Crews
        /// <summary>
        /// this method is initialling DbParameter 
        /// </summary>
        public static DbParameter GetParameter(string pParameterName, Type pDataType, Int32 pSize, ParameterDirection pPrmDirection, bool pIsNulable, byte pPrecision, byte pScale, string pSrcColumn, DataRowVersion pDataRowVersion, object pValue)
        {
            // The CLR type is mapped to an OracleDbType first. A type that cannot be mapped is not
            // an error here and leaves the default OracleDbType of a new parameter.
            return new OracleParameter(pParameterName, ZENNOTIAOracle.GetOracleDBType(pDataType), pSize, pPrmDirection, pIsNulable, pPrecision, pScale, pSrcColumn, pDataRowVersion, pValue);
        }

        /// <summary>
        /// this method returns OracleDbType data type 
        /// </summary>
        private static OracleDbType GetOracleDBType(Type pType)
        {
            // A throwaway parameter is used only to translate DbType into OracleDbType through the
            // provider's own DbType setter.
            OracleParameter vParam = new OracleParameter();
            TypeConverter converter = TypeDescriptor.GetConverter(vParam.DbType);
            if (converter.CanConvertFrom(pType))
            {
                // The converter gets the CLR type's short name, for example "Int32" for
                // System.Int32, which matches the DbType member of the same name. A type name with
                // no DbType counterpart would throw here.
                vParam.DbType = (DbType)converter.ConvertFrom(pType.Name);
            }
            else
            {
                // This exception is for Data Types that are not supported. The try catch prevents a program error.
                try
                {
                    // Same conversion; a type name with no DbType member, as Byte[], takes the
                    // DbType that the SQL Server mapping gives it, Binary for Byte[].
                    vParam.DbType = (DbType)converter.ConvertFrom(pType.Name);
                }
                catch
                {
                    vParam.DbType = new SqlParameter { SqlDbType = DataObjectAdapter.GetSqlDBType(pType) }.DbType;
                }
            }

            // Reads back the OracleDbType the provider derived when DbType was assigned.
            return vParam.OracleDbType;
        }
        #endregion Parameter Crews

        #region Command Crews

        /// <summary>
        /// Parameter type is inferred by the provider from the runtime value.
        /// </summary>
        public static void AddParameterOra(this DbCommand pDbCommand, string pParameterName, object pValue)
        {
            ((OracleCommand)pDbCommand).Parameters.Add(pParameterName, pValue);
        }

        public static void AddParameterOra(this DbCommand pDbCommand, DbParameter pParameter)
        {
            ((OracleCommand)pDbCommand).Parameters.Add((OracleParameter)pParameter);
        }

        #region [Oracle Log String]
        /// <summary>
        /// The three leading parameters are always added, so the SQL must always reference
        /// :pCRUDUSERID, :pCRUDTABLENAME and :pCRUDTYPE.
        /// </summary>
        public static void AddLogCommand(DbCommand pCmd, string pUserID, string pTableName, string pPrimaryKey, Int32 pPKValue, string pCrudType, string pCrudValues, string pIdentityPrmName)
        {
            ((OracleCommand)pCmd).Parameters.Add(":pCRUDUSERID", pUserID);
            ((OracleCommand)pCmd).Parameters.Add(":pCRUDTABLENAME", pTableName);
            ((OracleCommand)pCmd).Parameters.Add(":pCRUDTYPE", pCrudType);
            // The identity parameter is bound only for a non-empty key with a positive key value,
            // to that value. A value of 0 or less leaves it unbound.
            if (!string.IsNullOrEmpty(pPrimaryKey) && pPKValue > 0)
            {
                ((OracleCommand)pCmd).Parameters.Add(pIdentityPrmName, pPKValue);
            }
            // The insert text always refers to :pCRUDVALUES; empty values are stored as NULL.
            ((OracleCommand)pCmd).Parameters.Add(":pCRUDVALUES", string.IsNullOrEmpty(pCrudValues) ? (object)DBNull.Value : pCrudValues);
        }

        public static DbCommand GetAdHocQueryLogCommand(string pSql, string pProcessorUserID, string pMethodName, string pPrmValue)
        {
            // The command has no connection and no BindByName setting. The caller must assign both
            // before executing.
            OracleCommand vCmd = new OracleCommand(pSql);
            vCmd.Parameters.Add(":pUSERID", pProcessorUserID);
            vCmd.Parameters.Add(":pMETHODNAME", pMethodName);
            vCmd.Parameters.Add(":pPARAMETERSVALUES", pPrmValue);

            return vCmd;
        }
        #endregion Oracle Log String

        /// <summary>
        /// Adds an Int32 output parameter and returns it. Read its Value after execution to get the
        /// generated key.
        /// </summary>
        public static DbParameter GetIdentityValue(this DbCommand pCmd, string pIdentityPrmName)
        {
            return ((OracleCommand)pCmd).Parameters.Add(pIdentityPrmName, OracleDbType.Int32, ParameterDirection.Output);
        }

        public static List<DbCommand> ToDbCommandList(this List<OracleCommand> pCommandList)
        {
            // The conversion is always an upcast, so no element becomes null unless it was null
            // already.
            return pCommandList.ConvertAll(t => t as DbCommand);
        }

        /// <summary>
        /// this method returns a DB Command
        /// </summary>
        /// <returns>DbCommand</returns>
        public static DbCommand GetCommand()
        {
            return new OracleCommand();
        }

        /// <summary>
        /// this method returns a DB Command
        /// </summary>
        /// <param name="pCommantText">Command text</param>
        /// <returns>DbCommand</returns>
        public static DbCommand GetCommand(string pCommantText)
        {
            return new OracleCommand(pCommantText);
        }

        /// <summary>
        /// this method returns a DB Command
        /// </summary>
        /// <param name="pCommantText">Command text</param>
        /// <param name="pConnection">DB Connection</param>
        /// <returns>DbCommand</returns>
        public static DbCommand GetCommand(string pCommantText, DbConnection pConnection)
        {
            // The connection must be an OracleConnection or the cast throws.
            return new OracleCommand(pCommantText, (OracleConnection)pConnection);
        }
        #endregion Command Crews
    }
}
