// Stand-in code, not part of the product: the SQLite runner shared by the Oracle client
// stand-in (stubs/Oracle.DataAccess) and the SQL Server stand-in (stubs/TdsServer). It runs the
// T-SQL and PL/SQL that the project writes (statements, blocks, IF, variables, transactions,
// RAISERROR, RETURNING INTO, stored procedures) on a SQLite database file.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Stubs.Sqlite
{
    /// <summary>An error raised by the script: an engine error or RAISERROR.</summary>
    internal sealed class ScriptError : Exception
    {
        public ScriptError(string message, int severity) : base(message) { Severity = severity; }
        public int Severity { get; }
    }

    /// <summary>What one statement gave: a result table, or a row count.</summary>
    internal sealed class ScriptOutput
    {
        public DataTable Table;
        public int Rows;
        public bool Counted;
    }

    internal enum TokenKind { Word, Str, Num, Param, Quoted, Punct }

    internal sealed class Token
    {
        public TokenKind Kind;
        public string Text;
        public int Start, End;
        public string Upper => Kind == TokenKind.Word ? Text.ToUpperInvariant() : null;
        public bool Is(string word) => Kind == TokenKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        public bool IsPunct(string p) => Kind == TokenKind.Punct && Text == p;
    }

    internal abstract class Node { }
    internal sealed class SqlNode : Node { public List<Token> Tokens; }
    internal sealed class IfNode : Node { public List<Token> Condition; public List<Node> Then, Else; }
    internal sealed class BlockNode : Node { public List<Node> Body, Handler; }
    internal sealed class DeclareNode : Node { public string Name; public List<Token> Init; }
    internal sealed class AssignNode : Node { public string Name; public List<Token> Expr; }
    internal sealed class TranNode : Node { public string Kind; }
    internal sealed class RaiseErrorNode : Node { public List<List<Token>> Args; }
    internal sealed class KeywordNode : Node { public string Word; }
    internal sealed class CreateProcNode : Node { public string Name; public string Params; public string Body; }

    internal sealed class ReturnSignal : Exception { }

    internal sealed class SqliteScript
    {
        private static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "IF", "BEGIN", "COMMIT", "ROLLBACK", "DECLARE", "RAISERROR", "RETURN", "END", "ELSE", "CREATE", "DROP",
            "INSERT", "UPDATE", "DELETE", "EXCEPTION", "RAISE", "SELECT", "SET", "ALTER"
        };

        private readonly SqliteConnection mConnection;
        private readonly bool mOracle;
        private HashSet<string> mLocals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private int mTranCount;
        private bool mXactAbort;
        private bool mNoCount;
        private int mRowCount;
        private List<ScriptOutput> mOutputs;
        private ScriptError mLastError;

        public SqliteScript(SqliteConnection pConnection, bool pOracle)
        {
            mConnection = pConnection;
            mOracle = pOracle;
            Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Variables and binds, keyed by their name without ':' (Oracle) or with '@' (T-SQL).</summary>
        public Dictionary<string, object> Vars { get; private set; }

        public bool InTransaction => mTranCount > 0;

        /// <summary>Opens (and creates) the SQLite file with a busy timeout and the procedure table.</summary>
        public static SqliteConnection Open(string pPath)
        {
            var cn = new SqliteConnection("Data Source=" + pPath + ";Version=3;Default Timeout=10");
            cn.Open();
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA busy_timeout=10000; CREATE TABLE IF NOT EXISTS __procs (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT)";
                cmd.ExecuteNonQuery();
            }
            return cn;
        }

        public static string Key(string pName) => pName.TrimStart(':');

        /// <summary>Runs a batch; the outputs come back in order. Errors come as ScriptError.</summary>
        public List<ScriptOutput> Run(string pText)
        {
            mOutputs = new List<ScriptOutput>();
            var nodes = new Parser(Tokenize(pText), pText, mOracle).ParseAll();
            try
            {
                try
                {
                    Execute(nodes);
                }
                catch (ReturnSignal)
                {
                }
                // Oracle commands run in autocommit: what a block left open is committed.
                if (mOracle && mTranCount > 0)
                {
                    mTranCount = 1;
                    RunTransaction("COMMIT");
                }
            }
            catch (Exception ex)
            {
                // Any error ends the whole batch here, and with XACT_ABORT ON or for Oracle it
                // also rolls back the open transaction. In SQL Server with XACT_ABORT OFF, many
                // statement errors end only that statement and the batch goes on.
                if ((mXactAbort || mOracle) && InTransaction)
                    Rollback();
                throw ex as ScriptError ?? new ScriptError(ex.Message, 16);
            }
            return mOutputs;
        }

        /// <summary>Runs a stored procedure with its arguments (keyed by parameter name); output values come back in pArgs.</summary>
        public List<ScriptOutput> CallProcedure(string pName, Dictionary<string, object> pArgs)
        {
            string paramText, body;
            using (var cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = "SELECT params, body FROM __procs WHERE name = @n";
                cmd.Parameters.AddWithValue("@n", pName);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                        throw new ScriptError(string.Format("Could not find stored procedure '{0}'.", pName), 16);
                    paramText = r.GetString(0);
                    body = r.GetString(1);
                }
            }
            var savedVars = Vars;
            var savedLocals = mLocals;
            Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            mLocals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The stored list holds only parameter names, without types, modes or defaults. Every
            // parameter is copied back into pArgs as if it were an output parameter, and a missing
            // argument is null rather than its default. SQL Server and Oracle return values only
            // through OUTPUT or OUT parameters.
            var names = paramText.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string name in names)
            {
                object value;
                pArgs.TryGetValue(Key(name), out value);
                Vars[Key(name)] = value;
                mLocals.Add(Key(name));
            }
            try
            {
                var outputs = Run(body);
                foreach (string name in names)
                    pArgs[Key(name)] = Vars[Key(name)];
                return outputs;
            }
            finally
            {
                Vars = savedVars;
                mLocals = savedLocals;
            }
        }

        /// <summary>Rolls back any open transaction (a connection reset, a failed block).</summary>
        public void Rollback()
        {
            if (mTranCount > 0)
            {
                mTranCount = 0;
                Exec("ROLLBACK");
            }
        }

        private void Exec(string pSql)
        {
            using (var cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = pSql;
                cmd.ExecuteNonQuery();
            }
        }

        private void Execute(List<Node> pNodes)
        {
            foreach (Node node in pNodes)
                Execute(node);
        }

        private void Execute(Node pNode)
        {
            switch (pNode)
            {
                case SqlNode sql:
                    RunSql(sql.Tokens);
                    break;
                case IfNode ifNode:
                    if (Convert.ToInt64(Evaluate(ifNode.Condition, true)) == 1)
                        Execute(ifNode.Then);
                    else if (ifNode.Else != null)
                        Execute(ifNode.Else);
                    break;
                case BlockNode block:
                    if (block.Handler == null)
                    {
                        Execute(block.Body);
                        break;
                    }
                    // An Oracle block with a handler runs as one transaction that its COMMIT or
                    // ROLLBACK ends.
                    if (mTranCount == 0)
                        RunTransaction("BEGIN");
                    try
                    {
                        Execute(block.Body);
                    }
                    catch (Exception ex) when (!(ex is ReturnSignal))
                    {
                        mLastError = ex as ScriptError ?? new ScriptError(ex.Message, 16);
                        Execute(block.Handler);
                    }
                    break;
                case DeclareNode declare:
                    Vars[declare.Name] = declare.Init == null ? null : Evaluate(declare.Init, false);
                    if (mOracle)
                        mLocals.Add(declare.Name);
                    break;
                case AssignNode assign:
                    Vars[assign.Name] = Evaluate(assign.Expr, false);
                    mRowCount = 1;
                    break;
                case TranNode tran:
                    RunTransaction(tran.Kind);
                    break;
                // Every RAISERROR throws and ends the batch, even with a severity of 10 or lower,
                // which SQL Server treats as an informational message. Arguments after the
                // severity are ignored, and the message text is not formatted with them.
                case RaiseErrorNode raise:
                    string message = Convert.ToString(Evaluate(raise.Args[0], false));
                    int severity = raise.Args.Count > 1 ? Convert.ToInt32(Evaluate(raise.Args[1], false)) : 16;
                    throw new ScriptError(message, severity);
                case KeywordNode keyword:
                    RunKeyword(keyword.Word);
                    break;
                case CreateProcNode proc:
                    using (var cmd = mConnection.CreateCommand())
                    {
                        // INSERT OR REPLACE lets CREATE PROCEDURE overwrite an existing procedure
                        // of the same name, where SQL Server reports that the object already
                        // exists. The body is stored as text and parsed only when called, so its
                        // syntax errors surface at call time rather than at CREATE.
                        cmd.CommandText = "INSERT OR REPLACE INTO __procs (name, params, body) VALUES (@n, @p, @b)";
                        cmd.Parameters.AddWithValue("@n", proc.Name);
                        cmd.Parameters.AddWithValue("@p", proc.Params);
                        cmd.Parameters.AddWithValue("@b", proc.Body);
                        cmd.ExecuteNonQuery();
                    }
                    break;
            }
        }

        private void RunKeyword(string pWord)
        {
            switch (pWord)
            {
                case "RETURN":
                    throw new ReturnSignal();
                case "RAISE":
                    throw mLastError ?? new ScriptError("RAISE outside an exception handler", 16);
                case "XACT_ABORT ON":
                    mXactAbort = true;
                    break;
                case "XACT_ABORT OFF":
                    mXactAbort = false;
                    break;
                case "NOCOUNT ON":
                    mNoCount = true;
                    break;
                case "NOCOUNT OFF":
                    mNoCount = false;
                    break;
            }
        }

        private void RunTransaction(string pKind)
        {
            // COMMIT or ROLLBACK with no open transaction is silently ignored for T-SQL too,
            // whereas SQL Server raises an error that there is no corresponding BEGIN TRANSACTION.
            if (pKind == "BEGIN")
            {
                if (mTranCount++ == 0)
                    Exec("BEGIN");
            }
            else if (pKind == "COMMIT")
            {
                // Oracle's COMMIT with no transaction open, as in autocommit, does nothing.
                if (mTranCount > 0 && --mTranCount == 0)
                    Exec("COMMIT");
            }
            else if (mTranCount > 0)
            {
                Rollback();
            }
        }

        private object Evaluate(List<Token> pExpr, bool pCondition)
        {
            var sql = new StringBuilder("SELECT ");
            var prms = new List<SqliteParameter>();
            string text = Translate(pExpr, prms);
            sql.Append(pCondition ? "CASE WHEN " + text + " THEN 1 ELSE 0 END" : text);
            using (var cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = sql.ToString();
                cmd.Parameters.AddRange(prms.ToArray());
                object value = cmd.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        private void RunSql(List<Token> pTokens)
        {
            string target = null;
            // Oracle: "... RETURNING col INTO target" becomes SQLite's "RETURNING col".
            int returning = pTokens.FindIndex(t => t.Is("RETURNING"));
            if (returning >= 0)
            {
                // Only the name right after INTO is taken, and it gets the first column of the
                // first row. So RETURNING a, b INTO x, y sets only x (to a), while Oracle fills
                // each listed variable.
                int into = pTokens.FindIndex(returning, t => t.Is("INTO"));
                if (into > 0)
                {
                    target = Key(pTokens[into + 1].Text);
                    pTokens = pTokens.Take(into).ToList();
                }
            }

            var prms = new List<SqliteParameter>();
            string sql = Translate(pTokens, prms);
            if (pTokens[0].Is("CREATE"))
                sql = TranslateCreate(sql);
            bool isDml = pTokens[0].Is("INSERT") || pTokens[0].Is("UPDATE") || pTokens[0].Is("DELETE");

            DataTable table = null;
            using (var cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddRange(prms.ToArray());
                if (isDml && target == null)
                    cmd.ExecuteNonQuery();
                else
                    using (var reader = cmd.ExecuteReader())
                        table = reader.FieldCount > 0 ? ReadTable(reader) : null;
            }
            if (target != null)
            {
                Vars[target] = table != null && table.Rows.Count > 0 ? table.Rows[0][0] : null;
                table = null;
            }
            if (isDml)
            {
                mRowCount = Convert.ToInt32(Evaluate(Tokenize("changes()"), false));
                mOutputs.Add(new ScriptOutput { Rows = mRowCount, Counted = !mNoCount });
            }
            else if (table != null)
            {
                mRowCount = table.Rows.Count;
                mOutputs.Add(new ScriptOutput { Table = table, Rows = mRowCount, Counted = !mNoCount });
            }
            else
            {
                mRowCount = 0;
            }
        }

        private static DataTable ReadTable(SqliteDataReader pReader)
        {
            var table = new DataTable();
            var rows = new List<object[]>();
            while (pReader.Read())
            {
                var values = new object[pReader.FieldCount];
                pReader.GetValues(values);
                rows.Add(values);
            }
            for (int i = 0; i < pReader.FieldCount; i++)
            {
                Type type = ColumnType(pReader.GetDataTypeName(i), rows.Select(r => r[i]).FirstOrDefault(v => v != null && !(v is DBNull)));
                string name = pReader.GetName(i);
                table.Columns.Add(table.Columns.Contains(name) ? string.Empty : name, type);
            }
            foreach (object[] values in rows)
            {
                var row = table.NewRow();
                for (int i = 0; i < values.Length; i++)
                    row[i] = values[i] == null || values[i] is DBNull ? DBNull.Value : Convert.ChangeType(values[i], table.Columns[i].DataType, CultureInfo.InvariantCulture);
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>Column type from the declared type, else from the first value.</summary>
        private static Type ColumnType(string pDeclared, object pSample)
        {
            string declared = (pDeclared ?? string.Empty).ToUpperInvariant();
            if (declared.StartsWith("BIGINT")) return typeof(long);
            if (declared.StartsWith("INT") || declared.StartsWith("SMALLINT")) return pDeclared.StartsWith("INTEGER", StringComparison.OrdinalIgnoreCase) ? typeof(long) : typeof(int);
            if (declared.StartsWith("BIT")) return typeof(bool);
            if (declared.Contains("DATE") || declared.Contains("TIME")) return typeof(DateTime);
            if (declared.StartsWith("DECIMAL") || declared.StartsWith("NUMBER") || declared.StartsWith("NUMERIC") || declared.StartsWith("MONEY")) return typeof(decimal);
            if (declared.StartsWith("FLOAT") || declared.StartsWith("REAL") || declared.StartsWith("DOUBLE")) return typeof(double);
            if (declared.Contains("CHAR") || declared.Contains("TEXT") || declared.Contains("CLOB")) return typeof(string);
            if (pSample is long || pSample is int) return typeof(long);
            if (pSample is double || pSample is float) return typeof(double);
            if (pSample is decimal) return typeof(decimal);
            if (pSample is DateTime) return typeof(DateTime);
            if (pSample is bool) return typeof(bool);
            return typeof(string);
        }

        private static string TranslateCreate(string pSql)
        {
            // The IDENTITY seed and increment are dropped and the column becomes SQLite's
            // AUTOINCREMENT rowid. IDENTITY(100, 5) therefore still numbers rows 1, 2, 3.
            pSql = Regex.Replace(pSql, @"\b(BIG)?INT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY(\s+(NON)?CLUSTERED)?)?",
                "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            pSql = Regex.Replace(pSql, @"\bNUMBER(\s*\(\s*\d+\s*\))?\s+GENERATED\s+(ALWAYS|BY\s+DEFAULT)\s+AS\s+IDENTITY(\s+PRIMARY\s+KEY)?",
                "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            return Regex.Replace(pSql, @"\(\s*MAX\s*\)", string.Empty, RegexOptions.IgnoreCase);
        }

        /// <summary>Turns tokens into SQLite text, variables and binds into parameters.</summary>
        private string Translate(List<Token> pTokens, List<SqliteParameter> pPrms)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < pTokens.Count; i++)
            {
                Token t = pTokens[i];
                string text = t.Text;
                switch (t.Kind)
                {
                    case TokenKind.Str:
                        text = "'" + t.Text.Replace("'", "''") + "'";
                        break;
                    case TokenKind.Quoted:
                        text = "\"" + t.Text + "\"";
                        break;
                    case TokenKind.Param:
                        text = Bind(t.Text, pPrms);
                        break;
                    case TokenKind.Punct:
                        // '+' becomes '||' only next to a string literal. Between variables or
                        // columns holding text it stays '+', which SQLite treats as numeric
                        // addition, where SQL Server concatenates.
                        if (text == "+" && ((i > 0 && pTokens[i - 1].Kind == TokenKind.Str) || (i + 1 < pTokens.Count && pTokens[i + 1].Kind == TokenKind.Str)))
                            text = "||";
                        break;
                    case TokenKind.Word:
                        bool call = i + 2 < pTokens.Count && pTokens[i + 1].IsPunct("(") && pTokens[i + 2].IsPunct(")");
                        // GETDATE, SYSDATETIME and SYSDATE all become SQLite text with whole
                        // seconds rather than a date value. SQL Server's GETDATE and SYSDATETIME
                        // keep fractions of a second.
                        if (call && (t.Is("GETDATE") || t.Is("SYSDATETIME")))
                        {
                            text = "datetime('now','localtime')";
                            i += 2;
                        }
                        else if (call && t.Is("SCOPE_IDENTITY"))
                        {
                            // SCOPE_IDENTITY() and @@IDENTITY both map to last_insert_rowid().
                            // That value is per connection rather than per scope, and it gives 0
                            // rather than NULL when nothing has been inserted.
                            text = "last_insert_rowid()";
                            i += 2;
                        }
                        else if (t.Is("SYSDATE"))
                            text = "datetime('now','localtime')";
                        else if (mOracle && mLocals.Contains(t.Text))
                            text = Bind(t.Text, pPrms);
                        break;
                }
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(text);
            }
            return sb.ToString();
        }

        private string Bind(string pName, List<SqliteParameter> pPrms)
        {
            object value;
            // @@ERROR is always 0 here, while in SQL Server it holds the error number of the
            // previous statement.
            if (pName.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase))
                value = mRowCount;
            else if (pName.Equals("@@ERROR", StringComparison.OrdinalIgnoreCase))
                value = 0;
            else if (pName.Equals("@@TRANCOUNT", StringComparison.OrdinalIgnoreCase))
                value = mTranCount;
            else if (pName.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase))
                return "last_insert_rowid()";
            else if (!Vars.TryGetValue(Key(pName), out value))
                throw new ScriptError(mOracle ? "ORA-01008: not all variables bound: " + pName
                                              : string.Format("Must declare the scalar variable \"{0}\".", pName), 15);
            string name = "@p" + pPrms.Count;
            pPrms.Add(new SqliteParameter(name, ToSqlite(value)));
            return name;
        }

        private static object ToSqlite(object pValue)
        {
            switch (pValue)
            {
                case null:
                    return DBNull.Value;
                case DateTime d:
                    return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case bool b:
                    return b ? 1 : 0;
                // Decimals go to SQLite as double, so values beyond about 15 significant digits
                // lose precision, unlike SQL Server's decimal or Oracle's NUMBER.
                case decimal m:
                    return (double)m;
                case Guid g:
                    return g.ToString();
                case Enum e:
                    return Convert.ToInt64(e);
                default:
                    return pValue;
            }
        }

        private static List<Token> Tokenize(string pText)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < pText.Length)
            {
                char c = pText[i];
                int start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < pText.Length && pText[i + 1] == '-')
                {
                    while (i < pText.Length && pText[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < pText.Length && pText[i + 1] == '*')
                {
                    int close = pText.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = close < 0 ? pText.Length : close + 2;
                    continue;
                }
                var token = new Token { Start = start };
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < pText.Length && pText[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    var sb = new StringBuilder();
                    i++;
                    while (i < pText.Length)
                    {
                        if (pText[i] == '\'')
                        {
                            if (i + 1 < pText.Length && pText[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(pText[i++]);
                    }
                    token.Kind = TokenKind.Str;
                    token.Text = sb.ToString();
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    // The identifier ends at the first closing character, so a ']]' inside
                    // brackets is not read as an escaped ']' as SQL Server reads it.
                    int end = pText.IndexOf(close, i + 1);
                    if (end < 0) end = pText.Length;
                    token.Kind = TokenKind.Quoted;
                    token.Text = pText.Substring(i + 1, end - i - 1);
                    i = Math.Min(end + 1, pText.Length);
                }
                else if ((c == '@' || (c == ':' && i + 1 < pText.Length && (char.IsLetter(pText[i + 1]) || pText[i + 1] == '_'))))
                {
                    i++;
                    while (i < pText.Length && (char.IsLetterOrDigit(pText[i]) || pText[i] == '_' || pText[i] == '@' || pText[i] == '#' || pText[i] == '$')) i++;
                    token.Kind = TokenKind.Param;
                    token.Text = pText.Substring(start, i - start);
                }
                else if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    while (i < pText.Length && (char.IsLetterOrDigit(pText[i]) || pText[i] == '_' || pText[i] == '#' || pText[i] == '$')) i++;
                    token.Kind = TokenKind.Word;
                    token.Text = pText.Substring(start, i - start);
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < pText.Length && char.IsDigit(pText[i + 1])))
                {
                    while (i < pText.Length && (char.IsDigit(pText[i]) || pText[i] == '.')) i++;
                    token.Kind = TokenKind.Num;
                    token.Text = pText.Substring(start, i - start);
                }
                else
                {
                    string two = i + 1 < pText.Length ? pText.Substring(i, 2) : null;
                    bool isTwo = two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == ":=" || two == "||";
                    token.Kind = TokenKind.Punct;
                    token.Text = isTwo ? two : c.ToString();
                    i += isTwo ? 2 : 1;
                }
                token.End = i;
                tokens.Add(token);
            }
            return tokens;
        }

        /// <summary>Builds the statement tree of a batch or block.</summary>
        private sealed class Parser
        {
            private readonly List<Token> mTokens;
            private readonly string mText;
            private readonly bool mOracle;
            private int mPos;

            public Parser(List<Token> pTokens, string pText, bool pOracle)
            {
                mTokens = pTokens;
                mText = pText;
                mOracle = pOracle;
            }

            private Token Current => mPos < mTokens.Count ? mTokens[mPos] : null;
            private Token Peek(int pAhead) => mPos + pAhead < mTokens.Count ? mTokens[mPos + pAhead] : null;

            public List<Node> ParseAll()
            {
                var nodes = ParseList();
                if (Current != null)
                    throw new ScriptError(string.Format("Incorrect syntax near '{0}'.", Current.Text), 15);
                return nodes;
            }

            private List<Node> ParseList(params string[] pStop)
            {
                var nodes = new List<Node>();
                while (true)
                {
                    while (Current != null && Current.IsPunct(";")) mPos++;
                    if (Current == null || pStop.Any(s => Current.Is(s)))
                        return nodes;
                    if (Current.Is("END") || Current.Is("ELSE") || Current.Is("EXCEPTION"))
                        return nodes;
                    nodes.Add(ParseStatement());
                }
            }

            private void Expect(string pWord)
            {
                if (Current == null || !Current.Is(pWord))
                    throw new ScriptError(string.Format("Incorrect syntax: '{0}' expected near '{1}'.", pWord, Current == null ? "end of batch" : Current.Text), 15);
                mPos++;
            }

            private Node ParseStatement()
            {
                Token t = Current;
                string word = t.Upper;
                switch (word)
                {
                    case "IF":
                        mPos++;
                        var ifNode = new IfNode { Condition = TakeUntilEnd("IF") };
                        ifNode.Then = ParseBody();
                        while (Current != null && Current.IsPunct(";")) mPos++;
                        if (Current != null && Current.Is("ELSE"))
                        {
                            mPos++;
                            ifNode.Else = ParseBody();
                        }
                        return ifNode;
                    case "BEGIN":
                        if (Peek(1) != null && (Peek(1).Is("TRAN") || Peek(1).Is("TRANSACTION")))
                        {
                            mPos += 2;
                            return new TranNode { Kind = "BEGIN" };
                        }
                        return ParseBlock(null);
                    case "DECLARE":
                        mPos++;
                        return mOracle ? ParseOracleDeclare() : ParseTsqlDeclare();
                    case "SET":
                        if (Peek(1) != null && Peek(1).Kind == TokenKind.Param)
                        {
                            string name = Peek(1).Text;
                            mPos += 3;
                            return new AssignNode { Name = name, Expr = TakeUntilEnd("SET") };
                        }
                        string option = Peek(1).Upper + " " + Peek(2).Upper;
                        mPos += 3;
                        return new KeywordNode { Word = option };
                    case "COMMIT":
                    case "ROLLBACK":
                        mPos++;
                        if (Current != null && (Current.Is("TRAN") || Current.Is("TRANSACTION") || Current.Is("WORK"))) mPos++;
                        return new TranNode { Kind = word };
                    case "RAISERROR":
                        mPos++;
                        return new RaiseErrorNode { Args = SplitArgs(TakeUntilEnd("RAISERROR")) };
                    case "RETURN":
                    case "RAISE":
                    case "NULL":
                        mPos++;
                        if (word == "RETURN" && Current != null && (Current.Kind == TokenKind.Num || Current.Kind == TokenKind.Param)) mPos++;
                        return new KeywordNode { Word = word };
                    case "CREATE":
                        int at = mPos + 1;
                        if (mTokens[at].Is("OR")) at += 2;
                        if (mTokens[at].Is("PROCEDURE") || mTokens[at].Is("PROC"))
                            return ParseCreateProcedure(at + 1);
                        break;
                }
                if (Peek(1) != null && Peek(1).IsPunct(":=") && (t.Kind == TokenKind.Word || t.Kind == TokenKind.Param))
                {
                    mPos += 2;
                    return new AssignNode { Name = SqliteScript.Key(t.Text), Expr = TakeUntilEnd("SET") };
                }
                // A T-SQL SELECT that assigns to variables, such as SELECT @x = col FROM t, lands
                // here as plain SQL. The variable is bound as a value, the statement returns a
                // result table, and no variable is set.
                return new SqlNode { Tokens = TakeUntilEnd(word) };
            }

            private List<Node> ParseBody()
            {
                if (Current != null && Current.Is("BEGIN") && !(Peek(1) != null && (Peek(1).Is("TRAN") || Peek(1).Is("TRANSACTION"))))
                    return ((BlockNode)ParseBlock(null)).Body;
                return new List<Node> { ParseStatement() };
            }

            private Node ParseBlock(List<Node> pDeclarations)
            {
                Expect("BEGIN");
                var block = new BlockNode { Body = pDeclarations ?? new List<Node>() };
                block.Body.AddRange(ParseList());
                if (Current != null && Current.Is("EXCEPTION"))
                {
                    mPos++;
                    // Only WHEN OTHERS is accepted. A handler for a named exception such as
                    // NO_DATA_FOUND fails with a syntax error, though Oracle allows it.
                    Expect("WHEN");
                    Expect("OTHERS");
                    Expect("THEN");
                    block.Handler = ParseList();
                }
                Expect("END");
                if (Current != null && Current.IsPunct(";")) mPos++;
                return block;
            }

            private Node ParseTsqlDeclare()
            {
                string name = Current.Text;
                mPos++;
                var rest = TakeUntilEnd("DECLARE");
                int eq = rest.FindIndex(x => x.IsPunct("="));
                // The declared type is skipped, so the variable keeps what SQLite returns for the
                // initial expression: DECLARE @n INT = '5' holds the text '5', where SQL Server
                // converts it. A comma-separated list declares only its first variable.
                return new DeclareNode { Name = name, Init = eq < 0 ? null : rest.Skip(eq + 1).ToList() };
            }

            private Node ParseOracleDeclare()
            {
                var declarations = new List<Node>();
                while (Current != null && !Current.Is("BEGIN"))
                {
                    string name = Current.Text;
                    mPos++;
                    var rest = TakeUntilEnd("DECLARE");
                    int assign = rest.FindIndex(x => x.IsPunct(":="));
                    declarations.Add(new DeclareNode { Name = name, Init = assign < 0 ? null : rest.Skip(assign + 1).ToList() });
                    while (Current != null && Current.IsPunct(";")) mPos++;
                }
                return ParseBlock(declarations);
            }

            /// <summary>CREATE PROCEDURE takes the rest of the batch: its parameters, then the body after AS or IS.</summary>
            private Node ParseCreateProcedure(int pNameAt)
            {
                var node = new CreateProcNode { Name = mTokens[pNameAt].Text };
                mPos = pNameAt + 1;
                var names = new List<string>();
                int depth = 0;
                bool expectName = true;
                while (Current != null && !(depth == 0 && (Current.Is("AS") || Current.Is("IS"))))
                {
                    if (Current.IsPunct("(")) { depth++; if (depth == 1) { mPos++; continue; } }
                    if (Current.IsPunct(")")) depth--;
                    if (Current.IsPunct(",") && depth <= 1) { expectName = true; mPos++; continue; }
                    if (expectName && (Current.Kind == TokenKind.Param || Current.Kind == TokenKind.Word))
                    {
                        names.Add(Current.Text);
                        expectName = false;
                    }
                    mPos++;
                }
                mPos++;
                int bodyStart = Current == null ? mText.Length : Current.Start;
                node.Params = string.Join("\n", names);
                node.Body = mText.Substring(bodyStart);
                if (mOracle && !node.Body.TrimStart().StartsWith("BEGIN", StringComparison.OrdinalIgnoreCase) && !node.Body.TrimStart().StartsWith("DECLARE", StringComparison.OrdinalIgnoreCase))
                    node.Body = "DECLARE " + node.Body;
                mPos = mTokens.Count;
                return node;
            }

            private static List<List<Token>> SplitArgs(List<Token> pTokens)
            {
                var args = new List<List<Token>> { new List<Token>() };
                int depth = 0;
                foreach (Token t in pTokens)
                {
                    if (t.IsPunct("(") && depth++ == 0) continue;
                    if (t.IsPunct(")") && --depth == 0) continue;
                    if (t.IsPunct(",") && depth == 1) { args.Add(new List<Token>()); continue; }
                    args[args.Count - 1].Add(t);
                }
                return args;
            }

            /// <summary>Takes a statement's tokens: up to ';' or the next statement's first word at depth 0.</summary>
            private List<Token> TakeUntilEnd(string pFirst)
            {
                var tokens = new List<Token>();
                int depth = 0, caseDepth = 0;
                bool sawSet = false;
                while (Current != null)
                {
                    Token t = Current;
                    if (depth == 0 && t.IsPunct(";"))
                        break;
                    if (depth == 0 && tokens.Count > 0 && t.Kind == TokenKind.Word && Starters.Contains(t.Text) && caseDepth == 0)
                    {
                        bool continues =
                            (t.Is("SELECT") && (pFirst == "INSERT" || pFirst == "CREATE" || tokens.Last().Is("UNION") || tokens.Last().Is("ALL"))) ||
                            (t.Is("SET") && pFirst == "UPDATE" && !sawSet) ||
                            (t.Is("IF") && (pFirst == "DROP" || pFirst == "CREATE"));
                        if (!continues)
                            break;
                        sawSet |= t.Is("SET");
                    }
                    if (t.Is("CASE")) caseDepth++;
                    if (t.Is("END") && caseDepth > 0) caseDepth--;
                    if (t.IsPunct("(")) depth++;
                    if (t.IsPunct(")")) depth--;
                    tokens.Add(t);
                    mPos++;
                }
                return tokens;
            }
        }
    }
}
