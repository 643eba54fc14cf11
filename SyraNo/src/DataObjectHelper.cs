using System;
using System.Data;
using System.Data.Common;
using System.Web;
using System.Reflection;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Linq;

namespace SyraNo
{
	public abstract class DataObjectHelper
	{
        #region consts defaults
        /// <summary>
        /// Message thrown when a read-only page or process runs an insert, update or delete.
        /// </summary>
        protected const string NoAuthorizationForIUD = "You do not have Authorization for Insert, Update and Delete process on this page!";
        #endregion consts defaults

        #region Fields
        private string mDefaultDB = string.Empty;
        private string mConnectionStringName = string.Empty;
        /// <summary>
        /// The default connection string, read once and shared by every instance that uses it.
        /// </summary>
        private static string mDefaultConnStr = string.Empty;
        #endregion Fields

        #region Constructors
        protected DataObjectHelper()
        {
        }
        #endregion Constructors

		#region Properties
        #region Explenation
        /*
         * If Default DB is not set
         * we try to get it from the app settings
         */
        #endregion Explenation
		protected string DefaultDB
		{
			get
			{
                // An empty field falls back to the DefaultDBName app setting on every read.
                if (mDefaultDB != string.Empty) return mDefaultDB;
                return Utility.ReadAppSetting<string>("DefaultDBName");
			}
			set
			{
				mDefaultDB = value;
			}
		}

        #region Explenation
        /*
         * Name of the connection string used for database connection.
         * If no name is set, the default name for the current database type is used.
         */
        #endregion Explenation
        protected string ConnectionStringName
        {
            get
            {
                // With no name set, the name depends on the database type; unknown types throw.
                if (mConnectionStringName == string.Empty)
                {
                    if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
                    {
                        return "ConnStrSql";
                    }
                    else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
                    {
                        return "ConnStrOracle";
                    }
                    else
                    {
                        throw new ApplicationException(DataServiceUtil.UnknownDbType);
                    }
                }
                return mConnectionStringName;
            }
            set
            {
                mConnectionStringName = value;
            }
        }

        protected static string DefaultConnStr
        {
            get
            {
                return mDefaultConnStr;
            }
            set
            {
                mDefaultConnStr = value;
            }
        }

        protected bool UseDefaultCnnStr
        {
            get;
            set;
        }

		#endregion Properties
		#region Protected Methods
		protected DbDataAdapter GetDataAdapter(DbCommand pDbCommand)
		{
			return DataObjectAdapter.GetDataAdapter(pDbCommand);
		}

        protected DbParameter GetIdentityValue(DbCommand pCmd, string pIdentityPrmName)
        {
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                SqlCommand cmd = (SqlCommand) pCmd;
                return ZENNOTIAUtil.GetIdentityValue(cmd, pIdentityPrmName);
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                // Oracle bind names are given a leading colon here.
                string prmName = string.Join("", ":", pIdentityPrmName);
                return ZENNOTIAOracle.GetIdentityValue(pCmd, prmName);
            }
            else
            {
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
            }
        }

        protected void SetOtherCommandProperties(DbCommand pCmd)
        {
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                return;
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                ZENNOTIAOracle.SetOtherCommandProperties(pCmd);
            }
            else
            {
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
            }
        }


        /// <summary>
        /// Despite its name this returns nothing; it throws when the page is read-only and the text
        /// looks like insert, update or delete.
        /// </summary>
        protected void IsPageReadOnly(DbCommand pCommand)
        {
            #region Explenation
			/*
			 * To be able to block any inserts, we check the PageReadOnly value that is created in session object
			 * the session object should be created with CRUD operations START!!!!
			 * 
			 * If it is, we should disallow user to use any script ins,upd or del
			 * We do this by checking the command for any, upd or del occurences.
			 */
			#endregion Explenation
			if (PageOrProcessReadOnly && pCommand.HasIUDCommand())
			{
				//Can not use any IUD commands
				throw new ApplicationException(NoAuthorizationForIUD);
			}
        }

        protected void SetTableName(DataTable pDataTable)
        {
            DataServiceUtil.SetTableName(pDataTable);
        }
        protected void SetTableName(DataSet pDataSet)
        {
            DataServiceUtil.SetTableName(pDataSet);
        }

		protected string AddInitialCatalog(string connString)
		{
			if (!connString.IsContains("Initial Catalog"))
			{
				// Appended without a separator, so the input must already end with ";".
				connString = string.Format("{0}Initial Catalog = {1};", connString, DefaultDB);
			}
			return connString;
		}

		protected string AddDataSource(string connString)
		{
			if (!connString.IsContains("Data Source"))
			{
				// Uses DefaultDB as the data source value too.
				connString = string.Format("{0}Data Source = {1};", connString, DefaultDB);
			}
			return connString;

		}
		#endregion Protected Methods

        #region Session Defined Props
		/*
		 * This property is used for Crud User Id property creation
		 * At starting up application (firt time call of the crud operations)
		 * The session variable should be created and stored along the process.
		 * 
		 * This variable is used to write down the user name who creates,modifies and deletes
		 * records in database.
		 */
        public static string CrudUserID
        {
			get
			{
				// Outside a request or session, or when no value is set, this gives an empty user
				// ID.
				if ((HttpContext.Current == null) || (HttpContext.Current.Session == null) || (HttpContext.Current.Session["CCGDO_CrudUserID"] == null))
				{
					return string.Empty;
				}
				else
				{
					return HttpContext.Current.Session["CCGDO_CrudUserID"].ToString();
				}
			}
			set
			{
				// The setter needs a live session; with no HttpContext it throws.
				HttpContext.Current.Session["CCGDO_CrudUserID"] = value;
			}
        }

        /*
         * This property is used to check the page security is read only or not
         */
        public static bool PageOrProcessReadOnly
        {
            get
            {
                // Missing context or value means not read-only, so the guard lets everything
                // through.
                if ((HttpContext.Current == null) || (HttpContext.Current.Session == null) || (HttpContext.Current.Session["CCGDO_PageOrProcessReadOnly"] == null))
                {
                    return false;
                }
                else
                {
                    // The stored value must be a bool, or the unboxing cast throws.
                    return (bool)HttpContext.Current.Session["CCGDO_PageOrProcessReadOnly"];
                }
            }
            set
            {
                HttpContext.Current.Session["CCGDO_PageOrProcessReadOnly"] = value;
            }
        }

		#endregion Session Defined Props
		#region Common Code

		#region HandleException Methods

		protected void HandleException(Exception ex, DbCommand pCommand)
		{
			#region Explanation
			/*'
			 * Acts as a central point to handle system errors.
			 * 
			 * If there is command object to view in the time of error then it is added to the exceptions
			 * data collection with "SQL" key.
			 * 
			 * Calling method is the method that called the operation...
			 * 
			 */
			#endregion Explanation
			//Join the Method(Sp_name) as SQL...
			if (pCommand != null)
			{
				// Data.Add throws if the key "SQL" is already there, e.g. when the same exception
				// passes through twice.
				ex.Data.Add("SQL", pCommand.CommandText);
			}

			//Add the called Method....If the calling Method is Called from another method, the next 2 another....
			var st = new StackTrace();
			// Frame 2 skips this method and its direct caller to reach the method that started the
			// operation.
			string calledMethod = st.GetFrame(2).GetMethod().ToString();
			
            if ((!string.IsNullOrEmpty(calledMethod)) && (!ex.Data.Contains("Method")))
			{
				ex.Data.Add("Method", calledMethod);
			}
		    // "throw ex" resets the stack trace to this point.
		    throw ex;
		}
		#endregion HandleException Methods

		#endregion Common Code
	}
}
