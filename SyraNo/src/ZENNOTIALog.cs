using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
namespace SyraNo
{
    /// <summary>
    /// Builds log inserts and their parameters that are added to data-change commands and ad-hoc
    /// queries.
    /// </summary>
    public class ZENNOTIALog : DataObjectHelper
    {
        #region Explanation
        /*
         * This class is written as a layer to feed ZENNOTIA Log Schema
         * Log table and log procedures.
         * This layer creates a base for the application to seperate database features
         * from application codes. Any change occurs in log tables can be handled in this layer.
         */
        #endregion Explanation
        #region Properties
        #region mFullLogTableName
        private string mIdentityPrmName = string.Empty;
        private string mFullLogTableName = string.Empty;
        private string mFullAdHocQueryLogTableName = string.Empty;
        #endregion mFullLogTableName

        public ZENNOTIALog ()
        {
            // The parameterless constructor reads both table names from app settings.
            FullLogTableName = Utility.ReadAppSetting<string>("FullLogTableName");
            FullAdHocQueryLogTableName = Utility.ReadAppSetting<string>("FullAdHocQueryLogTableName");
        }
        #region Explanation
        /*
         * This layer creates a base for the application to seperate database features
         * from application codes. Any change occurs in log tables can be handled in this layer.
         * 
         * One of these confgurations should be the Log Table Name itself.
         * Hard coding the table name is unacceptable and also database developer should have option
         * to copy ZENNOTIALog database and namespace to another, create log tables in another schema and should alter the name by
         * passing it to this constructor
         */
        #endregion Explanation
        public ZENNOTIALog(string pFullLogTableName, bool pForAdHocQuery = false)
        {
            // An empty name leaves both table names empty, since this constructor reads no
            // settings.
            if (!string.IsNullOrEmpty(pFullLogTableName))
            {
                if (!pForAdHocQuery)
                    FullLogTableName = pFullLogTableName;
                else
                    FullAdHocQueryLogTableName = pFullLogTableName;
            }
        }

        public string FullLogTableName
        {
            get
            {
                return mFullLogTableName;
            }
            set
            {
                mFullLogTableName = value;
            }
        }
        public string FullAdHocQueryLogTableName
        {
            get
            {
                return mFullAdHocQueryLogTableName;
            }
            set
            {
                mFullAdHocQueryLogTableName = value;
            }
        }
        #endregion Properties
        #region Constructors
        public static ZENNOTIALog Instance()
        {
            return new ZENNOTIALog();
        }
        public static ZENNOTIALog Instance(string pFullLogTableName, bool pForAdHocQuery = false)
        {
            return new ZENNOTIALog(pFullLogTableName, pForAdHocQuery);
        }
        #endregion Constructors
        #region Methods
        #region Explanation
        /*
         * All the SQL Sentences should be parametric due to application security
         * So, to eliminate the trouble, this getter method is written to return
         * Insert Query to write down the Log.
         * 
         * Important Explanation: 
         * He log table should have a PK to understand which record should be returned!
         */
        #endregion Explanation
        public string GetLogTableInsertQuery()
        {
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                // The default identity parameter name depends on the database.
                return GetLogTableInsertQuery("@pPKValue");

            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                return GetLogTableInsertQuery(":pPKVALUE");
            }
            else
            {
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
            }
        }

        
        public string GetLogTableInsertQuery(string pIdentityPrmName)
        {
            // Saved, because AddLogCommand later binds the key value under this same name.
            mIdentityPrmName = pIdentityPrmName;
            string result = string.Empty;
            // The leading semicolon lets this text be appended to a data command; @@ROWCOUNT there
            // checks that the preceding statement changed rows, so nothing is logged when none
            // did.
            string LogTables_InsertStringMSSQl = @";IF @@ROWCOUNT > 0
                        BEGIN
                            INSERT INTO {0}
                                       (CrudUserID,CrudTableName,CrudType,CrudDate,PKValue,CrudValues) 
                                VALUES (@pCrudUserID,@pCrudTableName,@pCrudType,GETDATE(),{1},@pCrudValues)
                        END
                        ";
            // Oracle has no row-count guard, so its log row is written every time.
            string LogTables_InsertStringORCL = @";INSERT INTO {0}
                                   (CRUDUSERID,CRUDTABLENAME,CRUDTYPE,CRUDDATE,PKVALUE,CRUDVALUES) 
                            VALUES (:pCRUDUSERID,:pCRUDTABLENAME,:pCRUDTYPE,SYSDATE,{1},:pCRUDVALUES)";
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                result = LogTables_InsertStringMSSQl;
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                result = LogTables_InsertStringORCL;
            }
            else
            {
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
            }

            // Both placeholders go in as raw SQL text, so the table and identity names must not
            // come from user input.
            result = string.Format(result, mFullLogTableName, mIdentityPrmName);
            return result;
        }

        #region Explanation
        /*
         * This method adds the parameters of the log insert to the command.
         * 
         * Another important guideline is, this method will be written for ONLY TABLE PK is an INT.
         */
        #endregion Explanation
        public void AddLogCommand(DbCommand pCmd, string pUserID, string pTableName, string pPrimaryKey, CrudTypes pCrudType, string pCrudValues)
        {
            // A key that is not an integer gives 0, so no key parameter is bound.
            int pPKValue = 0;
            Int32.TryParse(pPrimaryKey, out pPKValue);
            // "N" marks a CRUD type with no mapping.
            string prmCrudType = "N";
            switch (pCrudType)
            {
                case CrudTypes.Insert :
                    prmCrudType = "I";
                    break;
                case CrudTypes.Update:
                    prmCrudType = "U";
                    break;
                case CrudTypes.Delete:
                    prmCrudType = "D";
                    break;
                default:
                    break;
            }

            if (string.IsNullOrEmpty(pUserID))
            {
                // A missing user falls back to the session user, which may itself be empty.
                pUserID = DataObjectHelper.CrudUserID;
            }

            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                #region Explanation
                /*
                 * the log table execution in ZENNOTIA db is started with an insert query
                 * this insert query is added to base sql query in zennotia base class
                 * at sql parameters creation time
                 */
                #endregion Explanation
                (pCmd as SqlCommand).Parameters.AddWithValue("@pCrudUserID", pUserID);
                (pCmd as SqlCommand).Parameters.AddWithValue("@pCrudTableName", pTableName);
                (pCmd as SqlCommand).Parameters.AddWithValue("@pCrudType", prmCrudType);

                #region Explanation
                /*
                 * If pk is passed to that method and it is > 0
                 * It will be set in command object
                 */
                #endregion Explanation
                if ((!string.IsNullOrEmpty(pPrimaryKey)) && (pPKValue > 0))
                {
                    (pCmd as SqlCommand).Parameters.AddWithValue(mIdentityPrmName, pPKValue);
                }
                // The insert text always refers to @pCrudValues; empty values are stored as NULL.
                (pCmd as SqlCommand).Parameters.AddWithValue("@pCrudValues", string.IsNullOrEmpty(pCrudValues) ? (object)DBNull.Value : pCrudValues);
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                ZENNOTIAOracle.AddLogCommand(pCmd, pUserID, pTableName, pPrimaryKey, pPKValue, prmCrudType, pCrudValues, mIdentityPrmName);
            }
            else
            {
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
            }

        }

        #region Explanation
        /*
         * This procedure creates an insert command to the adhoc query log table in database for auditing
         * and debug issues....
         * 
         * The parameters of the command are dumped to a param string and a new command is created
         * that inserts the adhoc query log.
         */
        #endregion Explanation
        public DbCommand GetAdHocQueryLogCommand(DbParameterCollection pParameters)
        {
            #region Explanation
            /*
             * Firstly GETs the calling method and its type from the stack trace
             */
            #endregion Explanation

            
            var thisMethodStackTrace = new StackTrace();
            // Frame 3 is taken as the business method calling the data layer.
            string thisMethodFrame = thisMethodStackTrace.GetFrame(3).GetMethod().ToString();
            int frameIndex = 0;
            string reflectedTypeName = string.Empty;


            // Goes down to nearer frames when the method has no ReflectedType, e.g. dynamic
            // methods.
            if (thisMethodStackTrace.GetFrame(3).GetMethod().ReflectedType != null)
            {
                frameIndex = 3;
            }
            else if (thisMethodStackTrace.GetFrame(2).GetMethod().ReflectedType != null)
            {
                frameIndex = 2;
            }
            else if (thisMethodStackTrace.GetFrame(1).GetMethod().ReflectedType != null)
            {
                frameIndex = 1;
            }
            reflectedTypeName = thisMethodStackTrace.GetFrame(frameIndex).GetMethod().ReflectedType != null
                            ? thisMethodStackTrace.GetFrame(frameIndex).GetMethod().ReflectedType.FullName
                            : string.Empty;
            // Result looks like "Namespace.Type#Void Load(Int32)".
            thisMethodFrame = string.Format("{0}#{1}", reflectedTypeName, thisMethodFrame);

            #region Explanation
            /*
             * This part should loop the parameters given to method adding the inserting type written into an insert query
             * Inserting type used is varchar(max), all the parameters values should be able to be converted to string.
             * This could be a disadvantage for the DL Developer.
             */
            #endregion Explanation
            string paramValues = string.Empty;
            foreach (DbParameter prm in pParameters)
            {
                // Null values are skipped, but DBNull is written out as text.
                if (prm.Value != null)
                {
                    // Pairs are joined with ";", e.g. "@a = 1;@b = x", so values that contain ";"
                    // cannot be told apart.
                    paramValues += string.Format(";{0} = {1}", prm.ParameterName, prm.Value.ToString());
                }
            }
            paramValues = paramValues.TrimStart(';');

            string insRowStrCmd = string.Empty;
            if (DataServiceUtil.DatabaseType() == DatabaseTypes.MS_SQL)
            {
                insRowStrCmd = string.Format(@"
						INSERT INTO {0}
							   (CrudUserID,CrudMethodName,CrudParameterValues,CrudDate)
						 VALUES
							   (@pCrudUserID,@pCrudMethodName,@pCrudParametersValues,GETDATE())
						", mFullAdHocQueryLogTableName);

                #region Explanation
                /*
                 * New SqlCommand object is created and its parameters are added accordingly
                 */
                #endregion Explanation
                var insRowCmd = new SqlCommand(insRowStrCmd);
                // The user ID comes from the session, so outside a request an empty user is
                // logged.
                insRowCmd.Parameters.AddWithValue("@pCrudUserID", CrudUserID);
                insRowCmd.Parameters.AddWithValue("@pCrudMethodName", thisMethodFrame);
                insRowCmd.Parameters.AddWithValue("@pCrudParametersValues", paramValues);

                return insRowCmd;
            }
            else if (DataServiceUtil.DatabaseType() == DatabaseTypes.ORACLE)
            {
                string LogTables_InsertStringORCL = @"
						INSERT INTO {0}
							   (CRUDUSERID,CRUDMETHODNAME,CRUDPARAMETERSVALUES,CRUDDATE)
						 VALUES
							   (:pUSERID,:pMETHODNAME,:pPARAMETERSVALUES,SYSDATE)
						";
                insRowStrCmd = string.Format(LogTables_InsertStringORCL, mFullAdHocQueryLogTableName);

                return ZENNOTIAOracle.GetAdHocQueryLogCommand(insRowStrCmd, CrudUserID, thisMethodFrame, paramValues);


            }
            else
            {
                throw new ApplicationException(DataServiceUtil.UnknownDbType);
            }
        }

        #endregion Methods
    }
}
