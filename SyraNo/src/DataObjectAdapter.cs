/*
 * Builds ADO.NET connections, commands, data adapters, command builders and parameters for
 * whichever database the configured DbType selects. Every factory asks
 * DataServiceUtil.DatabaseType() on each call, so a configuration change affects the next object
 * made. SQL Server objects are created here directly, and Oracle requests go to ZENNOTIAOracle.
 * The objects are meant to be chained: a command from GetCommand, an adapter from that command,
 * then a builder from the adapter. The SQL Server branches cast their Db arguments to Sql types,
 * so passing an object made under the other provider throws InvalidCastException.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;

using SyraNo;

namespace SyraNo
{
    /// <summary>
    /// Static class, so the methods that take a DbCommand, DbDataAdapter or DbConnection first
    /// parameter with this can be called as extension methods on those objects.
    /// </summary>
    internal static class DataObjectAdapter
    {
        #region Common database operations

        /// <summary>
        /// Gets the database connection.
        /// </summary>
        /// <returns><c>DbConnection</c> object, suitable for the operation</returns>
        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        public static DbConnection GetDbConnection(string pConnectionString, string pDefaultDB = "")
        {
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                // The catalog is appended as the last key, so it overrides any catalog named
                // earlier in the string; "Server=s" with "Db1" becomes "Server=s ;Initial Catalog
                // = Db1".
                pConnectionString = string.Format("{0} ;Initial Catalog = {1}",
                    pConnectionString, pDefaultDB);
                return new SqlConnection(pConnectionString);
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                // The Oracle branch passes the string unchanged and does not use pDefaultDB.
                return ZENNOTIAOracle.GetDbConnection(pConnectionString);
            }
            else
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <returns><c>DbCommand</c> object, suitable for the operation</returns>
        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        public static DbCommand GetCommand()
        {
            // The command has no text, connection or parameters yet; the caller must set them
            // before executing.
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                return new SqlCommand();
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                return ZENNOTIAOracle.GetCommand();
            }
            else
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <param name="pCommantText">The command text.</param>
        /// <returns><c>DbCommand</c> object, suitable for the operation</returns>
        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        public static DbCommand GetCommand(string pCommantText)
        {
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                return new SqlCommand(pCommantText);
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                return ZENNOTIAOracle.GetCommand(pCommantText);
            }
            else
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <param name="pCommantText">The command text.</param>
        /// <param name="pConnection">The p connection.</param>
        /// <returns><c>DbCommand</c> object, suitable for the operation</returns>
        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        public static DbCommand GetCommand(string pCommantText, DbConnection pConnection)
        {
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                // pConnection must be a SqlConnection here, or the cast throws.
                return new SqlCommand(pCommantText, (SqlConnection)pConnection);
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                return ZENNOTIAOracle.GetCommand(pCommantText, pConnection);
            }
            else
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
        }


        /// <summary>
        /// Gets the data adapter.
        /// </summary>
        /// <returns><c>DbDataAdapter</c> object, suitable for the operation</returns>  
        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        public static DbDataAdapter GetDataAdapter()
        {
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                return new SqlDataAdapter();
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                return ZENNOTIAOracle.GetDataAdapter();
            }
            else
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
        }


        /// <summary>
        /// Gets the data adapter.
        /// </summary>
        /// <param name="pDbCommand">The db command.</param>
        /// <returns>Suitable <c>DbDataAdapter</c> object</returns>  
        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        public static DbDataAdapter GetDataAdapter(this DbCommand pDbCommand)
        {
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                // The adapter's SelectCommand is this command, so the command's connection and
                // parameters are what Fill will use.
                return new SqlDataAdapter((SqlCommand)pDbCommand);
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                return ZENNOTIAOracle.GetDataAdapter(pDbCommand);
            }
            else
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
        }

        /// <summary>
        /// Gets the command builder.
        /// </summary>
        /// <param name="pDataAdapter">The data adapter.</param>
        /// <returns>Suitable <c>DbCommandBuilder</c> object</returns>  
        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        public static DbCommandBuilder GetCommandBuilder(this DbDataAdapter pDataAdapter)
        {
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                // The builder derives insert, update and delete commands from the adapter's select
                // command, so that command must already be set.
                return new SqlCommandBuilder((SqlDataAdapter)pDataAdapter);
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                return ZENNOTIAOracle.GetCommandBuilder(pDataAdapter);
            }
            else
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
        }

        /// <summary>
        /// Gets the parameter, with using data column object.
        /// </summary>
        /// <param name="pClmnNamePrefix">Prefix of the clmn name.</param>
        /// <param name="pDc">The data column object.</param>
        /// <returns>Suitable <c>DbParameter</c> object</returns>  
        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        public static DbParameter GetParameter(string pClmnNamePrefix, DataColumn pDc)
        {
            // Joins prefix and column name with no separator: prefix "@" and column "Id" give
            // "@Id".
            string strParameterName = string.Join("", pClmnNamePrefix, pDc.ColumnName);
            // Size, precision and scale stay 0 and the value stays null, so the provider or the
            // bound row supplies them at execution.
            int intSize = 0;
            ParameterDirection enDirection = ParameterDirection.Input;
            byte btPrecision = 0;
            byte btScale = 0;
            // Binding to the column name lets a data adapter fill the parameter from each row's
            // Current version during Update.
            string strSourceColumn = pDc.ColumnName;

            DataRowVersion enSourceVersion = DataRowVersion.Current;
            object objValue = null;


            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                #region Microsoft Sql Server

                bool blnSourceColumnNullMapping = false;
                // The last three arguments are the XML schema collection database, owning schema
                // and name, left empty.
                return new SqlParameter(strParameterName, DataObjectAdapter.GetSqlDBType(pDc.DataType),
                        intSize, enDirection, btPrecision, btScale, strSourceColumn,
                        enSourceVersion, blnSourceColumnNullMapping, objValue,
                        string.Empty, string.Empty, string.Empty);
                #endregion
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                #region Oracle

                bool blnSourceColumnNullMapping = false;
                // Oracle receives the column's .NET type unmapped, and its argument order puts the
                // null-mapping flag before precision.
                return ZENNOTIAOracle.GetParameter(strParameterName, pDc.DataType, intSize, enDirection,
                    blnSourceColumnNullMapping, btPrecision, btScale, strSourceColumn, enSourceVersion,
                    objValue);
                #endregion
            }
            else
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
        }

        /// <summary>
        /// Gets the type of the SQL database.
        /// </summary>
        /// <param name="pType">Object type.</param>
        /// <returns></returns>
        public static SqlDbType GetSqlDBType(Type pType)
        {
            // A throwaway SqlParameter does the mapping: setting its DbType or Value makes it
            // derive the matching SqlDbType.
            SqlParameter param = new SqlParameter();
            System.ComponentModel.TypeConverter tc =
               System.ComponentModel.TypeDescriptor.GetConverter(param.DbType);
            // The DbType converter parses member names, so for typeof(string) the name "String"
            // gives DbType.String and SqlDbType.NVarChar.
            if (tc.CanConvertFrom(pType))
                param.DbType =
                   (DbType)tc.ConvertFrom(pType.Name);
            else
            {
                // If the name matches no DbType member, as Byte[] or TimeSpan, SqlParameter takes
                // the type from an empty value of that type instead, VarBinary or Time.
                try
                {
                    // For typeof(int) the name "Int32" parses to DbType.Int32, which SqlParameter
                    // reports as SqlDbType.Int.
                    param.DbType =
                       (DbType)tc.ConvertFrom(pType.Name);
                }
                catch { param.Value = pType.IsArray ? Array.CreateInstance(pType.GetElementType(), 0) : Activator.CreateInstance(pType); }
            }
            // Returns the SqlDbType derived from whichever of DbType or Value was set above.
            return param.SqlDbType;
        }

        /// <summary>
        /// Adds the parameter.
        /// </summary>
        /// <param name="pDbCommand">The db command.</param>
        /// <param name="pParameterName">Name of the p parameter.</param>
        /// <param name="pValue">The value.</param>
        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        public static void AddParameter(this DbCommand pDbCommand, string pParameterName, object pValue)
        {
            // AddWithValue infers the parameter type from the runtime type of pValue.
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                ((SqlCommand)pDbCommand).Parameters.AddWithValue(pParameterName, pValue);
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                ZENNOTIAOracle.AddParameterOra(pDbCommand, pParameterName, pValue);
            }
        }

        /// <summary>
        /// Adds the parameter.
        /// </summary>
        /// <param name="pDbCommand">The db command.</param>
        /// <param name="pParameter">The parameter.</param>
        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        public static void AddParameter(this DbCommand pDbCommand, DbParameter pParameter)
        {
            // pParameter must be a SqlParameter, or the cast throws.
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                ((SqlCommand)pDbCommand).Parameters.Add((SqlParameter)pParameter);
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                ZENNOTIAOracle.AddParameterOra(pDbCommand, pParameter);
            }
        }
        #endregion
    }
}
