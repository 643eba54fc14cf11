using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.SessionState;
using Oracle.DataAccess.Client;
using SyraNo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Test helpers: starts the SQL Server stand-in once, changes settings at run time, builds a
    /// request with a session, and runs set-up SQL. Tests run inside a request, as the libraries
    /// do in a WebForms application: this output folder is the hosted application, and Mono
    /// reads the settings from its web.config.
    /// </summary>
    public sealed class Env : DataObjectHelper
    {
        public const int Port = 51433;
        public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string OutputDir = Path.GetDirectoryName(new Uri(typeof(Env).Assembly.CodeBase).LocalPath);
        public static readonly string OracleDb = Path.Combine(DataDir, "ora.db");

        static Env()
        {
            AppDomain.CurrentDomain.SetData(".appPath", OutputDir + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            var hostedKey = typeof(System.Web.Hosting.ApplicationHost).GetField("MonoHostedDataKey", BindingFlags.NonPublic | BindingFlags.Static);
            AppDomain.CurrentDomain.SetData((string)hostedKey.GetValue(null), "yes");
            new Stubs.TdsServer.TdsServer(Port, DataDir).Start();
        }

        public static void Set(string pKey, string pValue)
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
            settings[pKey] = pValue;
        }

        /// <summary>Switches DbType and forgets the connection string the data layer keeps.</summary>
        public static void UseDbType(string pDbType)
        {
            Set("DbType", pDbType);
            Set("DefaultDBName", pDbType == "ORACLE" ? OracleDb : "backend");
            DefaultConnStr = string.Empty;
        }

        public static object Sql(string pText, string pDatabase = "backend")
        {
            using (var cn = new SqlConnection(string.Format("Data Source=127.0.0.1,{0};User Id=sa;Password=test;Initial Catalog={1};Pooling=false", Port, pDatabase)))
            {
                cn.Open();
                return new SqlCommand(pText, cn).ExecuteScalar();
            }
        }

        public static object Ora(string pText)
        {
            using (var cn = new OracleConnection("Data Source=" + OracleDb))
            {
                cn.Open();
                return new OracleCommand(pText, cn).ExecuteScalar();
            }
        }

        public static string Schema(string pFile)
        {
            return File.ReadAllText(Path.Combine(OutputDir, "schema", pFile));
        }

        /// <summary>What the current request's response wrote.</summary>
        public static StringWriter Output { get; private set; }

        /// <summary>Makes a current request with a session, as a WebForms page has.</summary>
        public static HttpContext Request(string pUserId = null, bool pReadOnly = false)
        {
            Output = new StringWriter();
            var context = new HttpContext(new HttpRequest("page.aspx", "http://localhost/page.aspx", string.Empty), new HttpResponse(Output));
            var session = new HttpSessionStateContainer("s1", new SessionStateItemCollection(), new HttpStaticObjectsCollection(),
                20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
            SessionStateUtility.AddHttpSessionStateToContext(context, session);
            HttpContext.Current = context;
            if (pUserId != null)
                CrudUserID = pUserId;
            PageOrProcessReadOnly = pReadOnly;
            return context;
        }

        /// <summary>Fresh SQL Server tables: the log schema and an Item table with two rows.</summary>
        public static void FreshSqlTables()
        {
            Request();
            UseDbType("MS_SQL");
            Sql("DROP TABLE IF EXISTS CrudLog; DROP TABLE IF EXISTS AdHocQueryLog; DROP TABLE IF EXISTS Item;");
            Sql(Schema("LogTables.sql"));
            Sql("CREATE TABLE Item (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100), Price DECIMAL(10,2)); INSERT INTO Item (Name, Price) VALUES (N'apple', 1.5); INSERT INTO Item (Name, Price) VALUES (N'pear', 2.25);");
        }

        /// <summary>The identity helper that DataObjectHelper gives its subclasses.</summary>
        public System.Data.Common.DbParameter NewId(System.Data.Common.DbCommand pCmd) => GetIdentityValue(pCmd, "@pPKValue");

        public static int Count(string pTable) => Convert.ToInt32(Sql("SELECT COUNT(*) FROM " + pTable));
    }
}
