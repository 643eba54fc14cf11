// Stand-in, not Oracle's client: the ODP.NET classes that the project calls, handing the work on to
// SQLite (Mono.Data.Sqlite). "Data Source" names the SQLite file; the SQL runs through
// stubs/Shared/SqliteScript.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Mono.Data.Sqlite;
using Stubs.Sqlite;

namespace Oracle.DataAccess.Client
{
    public enum OracleDbType
    {
        Blob, Byte, Char, Date, Decimal, Double, Int16, Int32, Int64, NVarchar2, Single, TimeStamp, Varchar2
    }

    public sealed class OracleConnection : DbConnection
    {
        private ConnectionState mState = ConnectionState.Closed;

        public OracleConnection() { }

        public OracleConnection(string pConnectionString) { ConnectionString = pConnectionString; }

        internal SqliteConnection Sqlite { get; private set; }

        public override string ConnectionString { get; set; }
        public override string Database => string.Empty;
        public override string DataSource => new DbConnectionStringBuilder { ConnectionString = ConnectionString }["Data Source"].ToString().Trim();
        public override string ServerVersion => "SQLite " + (Sqlite == null ? string.Empty : Sqlite.ServerVersion);
        public override ConnectionState State => mState;

        public override void Open()
        {
            Sqlite = SqliteScript.Open(DataSource);
            mState = ConnectionState.Open;
        }

        public override void Close()
        {
            if (Sqlite != null)
                Sqlite.Dispose();
            Sqlite = null;
            mState = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }
        /// <summary>
        /// BeginTransaction throws NotSupportedException in this stub, while ODP.NET's
        /// OracleConnection starts a transaction; here transactions come only from the SQL text
        /// itself.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException(); }
        protected override DbCommand CreateDbCommand() { return new OracleCommand(string.Empty, this); }
    }

    public sealed class OracleCommand : DbCommand
    {
        private readonly OracleParameterCollection mParameters = new OracleParameterCollection();

        public OracleCommand() : this(string.Empty) { }
        public OracleCommand(string pCommandText) { CommandText = pCommandText; }
        public OracleCommand(string pCommandText, OracleConnection pConnection) : this(pCommandText) { Connection = pConnection; }

        /// <summary>
        /// BindByName is stored but never read, because Run always matches parameters to binds by
        /// name. ODP.NET binds by position unless BindByName is true.
        /// </summary>
        public bool BindByName { get; set; }
        public new OracleParameterCollection Parameters => mParameters;

        public override string CommandText { get; set; }
        /// <summary>
        /// CommandTimeout is kept but never applied here. ODP.NET ends a command that runs past it.
        /// </summary>
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => mParameters;
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Cancel does nothing in this stub, while ODP.NET tries to cancel the running command.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new OracleParameter(); }

        public override int ExecuteNonQuery()
        {
            return Run().Where(o => o.Table == null).Sum(o => o.Rows);
        }

        public override object ExecuteScalar()
        {
            DataTable table = Run().Select(o => o.Table).FirstOrDefault(t => t != null);
            return table != null && table.Rows.Count > 0 ? table.Rows[0][0] : null;
        }

        /// <summary>
        /// The behavior flags are ignored. CommandBehavior.CloseConnection therefore does not close
        /// the connection when the reader closes, as it does in ODP.NET.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            DataTable[] tables = Run().Where(o => o.Table != null).Select(o => o.Table).ToArray();
            return new DataTableReader(tables.Length > 0 ? tables : new[] { new DataTable() });
        }

        /// <summary>Binds the parameters by name, runs the text or procedure, and fills the output binds.</summary>
        private List<ScriptOutput> Run()
        {
            var script = new SqliteScript(((OracleConnection)Connection).Sqlite, true);
            foreach (OracleParameter p in mParameters)
                script.Vars[SqliteScript.Key(p.ParameterName)] = p.Direction == ParameterDirection.Output || p.Value is DBNull ? null : p.Value;

            List<ScriptOutput> outputs;
            if (CommandType == CommandType.StoredProcedure)
            {
                var args = new Dictionary<string, object>(script.Vars, StringComparer.OrdinalIgnoreCase);
                outputs = script.CallProcedure(CommandText, args);
                foreach (var pair in args)
                    script.Vars[pair.Key] = pair.Value;
            }
            else
            {
                outputs = script.Run(CommandText);
            }

            foreach (OracleParameter p in mParameters.Cast<OracleParameter>().Where(p => p.Direction != ParameterDirection.Input))
            {
                object value;
                script.Vars.TryGetValue(SqliteScript.Key(p.ParameterName), out value);
                // Output values come back as plain CLR types chosen by ClrType. ODP.NET by default
                // gives its own types, such as OracleDecimal or OracleString.
                p.Value = value == null ? DBNull.Value : Convert.ChangeType(value, OracleParameter.ClrType(p.OracleDbType));
            }
            return outputs;
        }
    }

    public sealed class OracleParameter : DbParameter
    {
        private static readonly Dictionary<DbType, OracleDbType> FromDbType = new Dictionary<DbType, OracleDbType>
        {
            { DbType.Byte, OracleDbType.Byte }, { DbType.Int16, OracleDbType.Int16 }, { DbType.Int32, OracleDbType.Int32 },
            { DbType.Int64, OracleDbType.Int64 }, { DbType.Decimal, OracleDbType.Decimal }, { DbType.Currency, OracleDbType.Decimal },
            { DbType.Single, OracleDbType.Single }, { DbType.Double, OracleDbType.Double }, { DbType.Date, OracleDbType.Date },
            { DbType.DateTime, OracleDbType.TimeStamp }, { DbType.Binary, OracleDbType.Blob }, { DbType.StringFixedLength, OracleDbType.Char },
            { DbType.String, OracleDbType.NVarchar2 }, { DbType.AnsiString, OracleDbType.Varchar2 }
        };

        public OracleParameter() { }

        public OracleParameter(string pName, object pValue)
        {
            ParameterName = pName;
            Value = pValue;
        }

        public OracleParameter(string pName, OracleDbType pType, int pSize, ParameterDirection pDirection, bool pIsNullable,
            byte pPrecision, byte pScale, string pSourceColumn, DataRowVersion pSourceVersion, object pValue)
        {
            ParameterName = pName;
            OracleDbType = pType;
            Size = pSize;
            Direction = pDirection;
            IsNullable = pIsNullable;
            Precision = pPrecision;
            Scale = pScale;
            SourceColumn = pSourceColumn;
            SourceVersion = pSourceVersion;
            Value = pValue;
        }

        public OracleDbType OracleDbType { get; set; } = OracleDbType.Varchar2;

        public override DbType DbType
        {
            get { return FromDbType.Where(p => p.Value == OracleDbType).Select(p => p.Key).DefaultIfEmpty(DbType.String).First(); }
            set { OracleDbType = FromDbType.TryGetValue(value, out OracleDbType type) ? type : OracleDbType.Varchar2; }
        }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }
        public override void ResetDbType() { OracleDbType = OracleDbType.Varchar2; }

        internal static Type ClrType(OracleDbType pType)
        {
            switch (pType)
            {
                case OracleDbType.Byte: return typeof(byte);
                case OracleDbType.Int16: return typeof(short);
                case OracleDbType.Int32: return typeof(int);
                case OracleDbType.Int64: return typeof(long);
                case OracleDbType.Decimal: return typeof(decimal);
                case OracleDbType.Single: return typeof(float);
                case OracleDbType.Double: return typeof(double);
                case OracleDbType.Date:
                case OracleDbType.TimeStamp: return typeof(DateTime);
                case OracleDbType.Blob: return typeof(byte[]);
                default: return typeof(string);
            }
        }
    }

    public sealed class OracleParameterCollection : DbParameterCollection
    {
        private readonly List<OracleParameter> mItems = new List<OracleParameter>();

        public OracleParameter Add(string pName, object pValue) { return Add(new OracleParameter(pName, pValue)); }

        public OracleParameter Add(string pName, OracleDbType pType, ParameterDirection pDirection)
        {
            return Add(new OracleParameter { ParameterName = pName, OracleDbType = pType, Direction = pDirection });
        }

        public OracleParameter Add(OracleParameter pParameter)
        {
            mItems.Add(pParameter);
            return pParameter;
        }

        public override int Count => mItems.Count;
        public override object SyncRoot => mItems;
        public override int Add(object value) { Add((OracleParameter)value); return mItems.Count - 1; }
        public override void AddRange(Array values) { foreach (object value in values) Add(value); }
        public override void Clear() { mItems.Clear(); }
        public override bool Contains(object value) { return mItems.Contains((OracleParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)mItems).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return mItems.GetEnumerator(); }
        public override int IndexOf(object value) { return mItems.IndexOf((OracleParameter)value); }
        public override int IndexOf(string parameterName)
        {
            return mItems.FindIndex(p => string.Equals(SqliteScript.Key(p.ParameterName), SqliteScript.Key(parameterName), StringComparison.OrdinalIgnoreCase));
        }
        public override void Insert(int index, object value) { mItems.Insert(index, (OracleParameter)value); }
        public override void Remove(object value) { mItems.Remove((OracleParameter)value); }
        public override void RemoveAt(int index) { mItems.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { mItems.RemoveAt(IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return mItems[index]; }
        protected override DbParameter GetParameter(string parameterName) { return mItems[IndexOf(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { mItems[index] = (OracleParameter)value; }
        protected override void SetParameter(string parameterName, DbParameter value) { mItems[IndexOf(parameterName)] = (OracleParameter)value; }
    }

    public sealed class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter() { }
        public OracleDataAdapter(OracleCommand pSelectCommand) { SelectCommand = pSelectCommand; }
    }

    public sealed class OracleCommandBuilder : DbCommandBuilder
    {
        public OracleCommandBuilder(OracleDataAdapter pAdapter) { DataAdapter = pAdapter; }

        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause) { }
        protected override string GetParameterName(int parameterOrdinal) { return ":p" + parameterOrdinal; }
        protected override string GetParameterName(string parameterName) { return ":" + parameterName; }
        protected override string GetParameterPlaceholder(int parameterOrdinal) { return ":p" + parameterOrdinal; }
        protected override void SetRowUpdatingHandler(DbDataAdapter adapter) { }
    }
}
