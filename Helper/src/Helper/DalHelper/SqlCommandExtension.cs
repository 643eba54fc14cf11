/*
 * Builds a SQL query's text piece by piece by appending clauses to a caller's SqlCommand and
 * registering each value as a SqlParameter on that same command. Every method returns the command
 * it was given, so calls chain and the text grows in call order. The caller supplies the SELECT
 * part, then calls Where, a condition, And, another condition, and finally OrderBy or GroupBy.
 * Conditions put only parameter names into the text and carry the values in Parameters, while
 * column names are written in as given.
 */
using System;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Helper.DalHelper
{
    public static class SqlCommandExtension
    {
        /// <summary>
        /// Appends only the keyword and checks nothing, so the caller keeps the Where, condition,
        /// And, condition order.
        /// </summary>
        public static SqlCommand Where(this SqlCommand pCommand)
        {
            pCommand.CommandText += " WHERE ";
            return pCommand;
        }

        public static SqlCommand And(this SqlCommand pCommand)
        {
            pCommand.CommandText += " AND ";
            return pCommand;
        }

        /// <summary>
        /// The text uses the parameter's own ParameterName, so that name must include the "@" the
        /// SQL needs. The Contains check means that passing the same SqlParameter object to several
        /// conditions registers it once.
        /// </summary>
        public static SqlCommand Equal(this SqlCommand pCommand, string pColumnName, SqlParameter pParameter)
        {
            pCommand.CommandText += String.Format(" ({0} = {1}) ", pColumnName, pParameter.ParameterName);
            if (!pCommand.Parameters.Contains(pParameter))
            {
                pCommand.Parameters.Add(pParameter);
            }
            return pCommand;
        }

        public static SqlCommand NotEqual(this SqlCommand pCommand, string pColumnName, SqlParameter pParameter)
        {
            pCommand.CommandText += String.Format(" ({0} <> {1}) ", pColumnName, pParameter.ParameterName);
            if (!pCommand.Parameters.Contains(pParameter))
            {
                pCommand.Parameters.Add(pParameter);
            }
            return pCommand;
        }

        /// <summary>
        /// search or in the two and condition.
        /// </summary>
        /// <param name="pCommand">Sql command object</param>
        /// <param name="pFirstColumnName">first search ColumnName</param>
        /// <param name="pFirstParameter">first search ColumnName's sqlparamter</param>
        /// <param name="pSecondColumnName">Second search ColumnName</param>
        /// <param name="pSecondParameter">second search ColumnName's sqlparamter</param>
        /// <returns></returns>
        public static SqlCommand Or(this SqlCommand pCommand, string pFirstColumnName, SqlParameter pFirstParameter, string pSecondColumnName, SqlParameter pSecondParameter)
        {
            // One outer pair of parentheses keeps the OR grouped when And joins it to other
            // conditions, e.g. " ((A = @a) OR (B = @b)) ".
            pCommand.CommandText += String.Format(" (({0} = {1}) OR ({2} = {3})) ", pFirstColumnName, pFirstParameter.ParameterName, pSecondColumnName, pSecondParameter.ParameterName);
            if (!pCommand.Parameters.Contains(pFirstParameter))
            {
                pCommand.Parameters.Add(pFirstParameter);
            }
            if (!pCommand.Parameters.Contains(pSecondParameter))
            {
                pCommand.Parameters.Add(pSecondParameter);
            }
            return pCommand;
        }

        public static SqlCommand GreaterThenOrEqual(this SqlCommand pCommand, string pColumnName, SqlParameter pParameter)
        {
            pCommand.CommandText += String.Format(" ({0} >= {1}) ", pColumnName, pParameter.ParameterName);
            if (!pCommand.Parameters.Contains(pParameter))
            {
                pCommand.Parameters.Add(pParameter);
            }
            return pCommand;
        }

        public static SqlCommand LessThenOrEqual(this SqlCommand pCommand, string pColumnName, SqlParameter pParameter)
        {
            pCommand.CommandText += String.Format(" ({0} <= {1}) ", pColumnName, pParameter.ParameterName);
            if (!pCommand.Parameters.Contains(pParameter))
            {
                pCommand.Parameters.Add(pParameter);
            }
            return pCommand;
        }

        public static SqlCommand Between(this SqlCommand pCommand, string pColumnName, SqlParameter pParameterStartRange, SqlParameter pParameterEndRange)
        {
            // Each bound is checked on its own, so one parameter object given as both start and
            // end is added once.
            pCommand.CommandText += String.Format(" ({0} BETWEEN {1} AND {2}) ", pColumnName, pParameterStartRange.ParameterName, pParameterEndRange.ParameterName);
            if (!pCommand.Parameters.Contains(pParameterStartRange))
            {
                pCommand.Parameters.Add(pParameterStartRange);
            }
            if (!pCommand.Parameters.Contains(pParameterEndRange))
            {
                pCommand.Parameters.Add(pParameterEndRange);
            }
            return pCommand;
        }

        private static void GetLikeSymbol(LikeParams pPrms, ref string pPerc1, ref string pPerc2)
        {
            switch (pPrms)
            {
                case LikeParams.Include:
                    pPerc1 = "'%' +";
                    pPerc2 = "+ '%'";
                    break;
                case LikeParams.StartWith:
                    pPerc2 = "+ '%'";
                    break;
                case LikeParams.EndWith:
                    pPerc1 = "'%' +";
                    break;
            }
        }

        public static SqlCommand Like(this SqlCommand pCommand, string pColumnName, SqlParameter pParameter, LikeParams pPrms)
        {
            string vPerc1 = string.Empty;
            string vPerc2 = string.Empty;
            // Both pieces start empty, so an unhandled LikeParams value gives a LIKE with no added
            // wildcards. For example, Name with @pName and StartWith gives " (Name LIKE  @pName +
            // '%') ".
            GetLikeSymbol(pPrms, ref vPerc1, ref vPerc2);
            pCommand.CommandText += String.Format(" ({0} LIKE {2} {1} {3}) ", pColumnName, pParameter.ParameterName, vPerc1, vPerc2);
            if (!pCommand.Parameters.Contains(pParameter))
            {
                pCommand.Parameters.Add(pParameter);
            }
            return pCommand;
        }

        public static SqlCommand NotLike(this SqlCommand pCommand, string pColumnName, SqlParameter pParameter, LikeParams pPrms)
        {
            string vPerc1 = string.Empty;
            string vPerc2 = string.Empty;
            GetLikeSymbol(pPrms, ref vPerc1, ref vPerc2);
            // Uses the same wildcard placement as Like, negated: EndWith with @pExt gives " (Name
            // NOT LIKE '%' + @pExt ) ".
            pCommand.CommandText += String.Format(" ({0} NOT LIKE {2} {1} {3}) ", pColumnName, pParameter.ParameterName, vPerc1, vPerc2);
            if (!pCommand.Parameters.Contains(pParameter))
            {
                pCommand.Parameters.Add(pParameter);
            }
            return pCommand;
        }

        /// <summary>
        /// In  statement. Each value of the list, quoted ('' standing for ') or not, is bound as a
        /// parameter, so the example gives " (CustomerBankAcc IN (@pIn0,@pIn1)) ".
        /// </summary>
        /// <param name="pColumnName">The Name of column</param>
        /// <param name="pValuesString">ex: '2344','2345'</param>
        /// <example> command.In("CustomerBankAcc","'2344','2345'")</example>
        /// <returns></returns>
        public static SqlCommand In(this SqlCommand pCommand, string pColumnName, string pValuesString)
        {
            List<string> vParameterNames = new List<string>();
            // The first alternative takes a quoted value, allowing '' inside it. The second takes
            // an unquoted run with no commas or quotes and trims the whitespace around it. An
            // empty or blank string matches nothing and leaves " (col IN ()) ".
            foreach (Match vValue in Regex.Matches(pValuesString, @"'(?<v>(?:[^']|'')*)'|(?<v>[^,'\s](?:[^,']*[^,'\s])?)"))
            {
                // Each name uses Parameters.Count from before its add: a command that already
                // holds two parameters gets @pIn2 and @pIn3. Repeated In calls therefore get
                // distinct names. AddWithValue binds each value as a string.
                vParameterNames.Add(pCommand.Parameters.AddWithValue("@pIn" + pCommand.Parameters.Count, vValue.Groups["v"].Value.Replace("''", "'")).ParameterName);
            }
            pCommand.CommandText += String.Format(" ({0} IN ({1})) ", pColumnName, String.Join(",", vParameterNames));
            return pCommand;
        }

        public static SqlCommand OrderBy(this SqlCommand pCommand, IEnumerable<string> pColumnNames)
        {
            pCommand.CommandText += "  ORDER BY ";
            foreach (string vName in pColumnNames)
            {
                pCommand.CommandText += String.Format("{0},", vName);
            }
            // Drops the comma after the last name, so A and B give "  ORDER BY A,B". With no
            // names, the character removed is the space after BY.
            pCommand.CommandText = pCommand.CommandText.Remove(pCommand.CommandText.Length - 1);
            return pCommand;
        }

        public static SqlCommand GroupBy(this SqlCommand pCommand, IEnumerable<string> pColumnNames)
        {
            pCommand.CommandText += "  GROUP BY ";
            foreach (string vName in pColumnNames)
            {
                pCommand.CommandText += String.Format("{0},", vName);
            }
            // Trims the trailing comma exactly as OrderBy does.
            pCommand.CommandText = pCommand.CommandText.Remove(pCommand.CommandText.Length - 1);
            return pCommand;
        }
    }
}
