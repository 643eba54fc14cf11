/*
 * Creates typed SqlParameter objects for the condition builders. A null value becomes
 * DBNull.Value, so the database receives SQL NULL. The second overload also sets the parameter's
 * Size.
 */
using System;
using System.Data.SqlClient;

namespace Helper.DalHelper
{
    public static class SqlParameterBuilder
    {
        public static SqlParameter CreateSqlParameter(string pParamName, System.Data.SqlDbType pSqltype, object pValue)
        {
            SqlParameter vSqlParameter = new SqlParameter(pParamName, pSqltype);
            if (pValue == null)
            {
                vSqlParameter.Value = System.DBNull.Value;
            }
            else
            {
                vSqlParameter.Value = pValue;
            }
            return vSqlParameter;
        }

        public static SqlParameter CreateSqlParameter(string pParamName, System.Data.SqlDbType pSqltype, object pValue, int pParameterSize)
        {
            // Size gives the maximum length for variable-length types such as NVarChar.
            SqlParameter vSqlParameter = new SqlParameter(pParamName, pSqltype, pParameterSize);
            if (pValue == null)
            {
                vSqlParameter.Value = System.DBNull.Value;
            }
            else
            {
                vSqlParameter.Value = pValue;
            }
            return vSqlParameter;
        }
    }
}
