using System;
using System.Configuration;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Win32;

namespace SyraNo
{
    internal class DataServiceUtil
    {
        #region Infrastructure Functions
        #region ZENNOTIACommon

        /// <summary>
        /// Gets the connection string, with respect to connection string name.
        /// </summary>
        /// <param name="pConnectionStringName">Name of the connection string.</param>
        /// <returns>the connection string.</returns>
        public static string GetConnStr(string pConnectionStringName)
        {
            string connStr = string.Empty;
            // A non-empty ConnectionStringsRegistryKeyName setting switches every lookup to the
            // registry.
            bool useRegistry = CnnStrRegKeyName == null || CnnStrRegKeyName == string.Empty ? false : true;
            if (useRegistry)
            {
                connStr = ReadRegistryValue(pConnectionStringName, CnnStrRegKeyName);
            }
            else
            {
                // An unknown name makes the indexer return null, so this line throws
                // NullReferenceException.
                connStr = ConfigurationManager.ConnectionStrings[pConnectionStringName].ConnectionString;
            }
            return connStr;
        }

        /// <summary>
        /// Reads a specific key value from the windows registry.
        /// </summary>
        /// <param name="pValueName">Name of the value.</param>
        /// <param name="pCnnStrRegKeyName">Name of the p cnn STR reg key.</param>
        /// <returns>Appropriate value from the windows registry.</returns>
        public static string ReadRegistryValue(string pValueName, string pCnnStrRegKeyName)
        {
            // A missing value comes back empty and is returned without decrypting. Only non-empty
            // values are decrypted.
            string strTemp = Convert.ToString(Registry.GetValue(pCnnStrRegKeyName, pValueName, string.Empty));
            if (!string.IsNullOrEmpty(strTemp))
            {
                strTemp = Utility.Decrypt(strTemp);
            }

            return strTemp;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is production server, or not, set in web.config file.
        /// </summary>
        /// <value><c>true</c> if this instance is production server; otherwise, <c>false</c>.</value>
        public static bool IsProduction
        {
            get
            {
                // Without an IsProd key, the instance counts as production.
                if (!ConfigurationManager.AppSettings.AllKeys.Contains("IsProd"))
                    return true;

                System.Configuration.AppSettingsReader asr = new System.Configuration.AppSettingsReader();

                return Convert.ToBoolean(asr.GetValue("IsProd", typeof(System.Boolean)));
            }
        }

        /// <summary>
        /// Gets the name CNN STR reg key.
        /// </summary>
        /// <value>The name CNN STR reg key.</value>
        public static string CnnStrRegKeyName
        {
            get
            {
                return Utility.ReadAppSetting<string>("ConnectionStringsRegistryKeyName");
            }
        }

        /// <summary>
        /// Message used when the database type is unknown.
        /// </summary>
        public static string UnknownDbType = "Unknown Database type !";

        /// <summary>
        /// Gets the database Type, defined in web.config file.
        /// </summary>
        /// <returns></returns>
        public static DatabaseTypes DatabaseType()
        {
            // A missing setting, or any value other than exactly "MS_SQL" or "ORACLE"
            // (case-sensitive), gives MS_SQL. So this never returns any other type.
            string dbType = Utility.ReadAppSetting<string>("DbType", "MS_SQL"); // optional
            switch (dbType)
            {
                case "MS_SQL":
                    return DatabaseTypes.MS_SQL;
                case "ORACLE":
                    return DatabaseTypes.ORACLE;
            }

            return DatabaseTypes.MS_SQL;
        }

        /// <summary>
        /// Sets the name of the table.
        /// </summary>
        /// <param name="pDataTable">The data table.</param>
        public static void SetTableName(DataTable pDataTable)
        {
            if (String.IsNullOrEmpty(pDataTable.TableName))
            {
                pDataTable.TableName = "Table1";
            }
        }

        /// <summary>
        /// Sets the name of the table.
        /// </summary>
        /// <param name="pDataSet">The data set.</param>
        public static void SetTableName(DataSet pDataSet)
        {
            int i = 0;
            foreach (DataTable dt in pDataSet.Tables)
            {
                i++;
                if (string.IsNullOrEmpty(dt.TableName))
                {
                    // The counter advances for every table, named or not, so the number matches
                    // the table's 1-based position.
                    dt.TableName = string.Format("Table{0}", i.ToString());
                }
            }
        }
        #endregion
        #endregion
    }
}
