/*
 * Stand-in for Jet, the OLE DB provider for Access database files (System.Data.OleDb).
 *
 * Mono's System.Data.OleDb throws NotImplementedException, so the OleDb types that the program
 * calls are compiled into it here, in the same namespace; the compiler prefers them to the
 * framework's (warning CS0436). Only the members the program calls exist.
 *
 * The Data Source file of the connection string is opened as a SQLite database through
 * Mono.Data.Sqlite, and must exist, as Jet's must. The Jet SQL the program sends is turned into
 * SQLite's before it runs:
 *   SELECT TOP n ...   becomes  SELECT ... LIMIT n
 *   #date#             becomes  'yyyy-MM-dd HH:mm:ss' (text that SQLite orders and that
 *                               Mono.Data.Sqlite reads back as a DateTime from a DATETIME column)
 *   TRUE / FALSE       become   -1 / 0 (the values of Jet's Yes/No fields)
 *   ?                  becomes  a parameter bound by position, as OLE DB binds them, whatever
 *                               name the parameter was added with
 * Text in quotes and names in brackets are left as they are.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// A connection to the Access (here SQLite) file named by the connection string's Data Source.
    /// </summary>
    public sealed class OleDbConnection : IDisposable
    {
        private SqliteConnection _connection;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder jet = new DbConnectionStringBuilder();
            jet.ConnectionString = connectionString;

            SqliteConnectionStringBuilder sqlite = new SqliteConnectionStringBuilder();
            sqlite.DataSource = Convert.ToString(jet["Data Source"]).Replace('\\', Path.DirectorySeparatorChar);
            sqlite.FailIfMissing = true;

            _connection = new SqliteConnection(sqlite.ConnectionString);
        }

        public ConnectionState State
        {
            get { return _connection.State; }
        }

        internal SqliteConnection SqliteConnection
        {
            get { return _connection; }
        }

        public void Open()
        {
            _connection.Open();
        }

        public void Close()
        {
            _connection.Close();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }

    /// <summary>
    /// A Jet SQL statement, run on its connection once turned into SQLite's.
    /// </summary>
    public sealed class OleDbCommand : IDisposable
    {
        private string _commandText;
        private OleDbConnection _connection;
        private OleDbParameterCollection _parameters = new OleDbParameterCollection();

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            _commandText = cmdText;
            _connection = connection;
        }

        public OleDbParameterCollection Parameters
        {
            get { return _parameters; }
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = CreateSqliteCommand())
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The first column of the first row; null when there is no row, DBNull for a NULL value.
        /// </summary>
        public object ExecuteScalar()
        {
            using (SqliteCommand command = CreateSqliteCommand())
            {
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
        }

        private SqliteCommand CreateSqliteCommand()
        {
            SqliteCommand command = new SqliteCommand(JetSql.ToSqlite(_commandText), _connection.SqliteConnection);

            // OLE DB ignores the names: the n-th parameter added fills the n-th ? marker
            for (int index = 0; index < _parameters.Count; index++)
            {
                command.Parameters.AddWithValue(JetSql.ParameterName(index), _parameters[index].Value);
            }

            return command;
        }
    }

    /// <summary>
    /// The values for a command's ? markers, in marker order.
    /// </summary>
    public sealed class OleDbParameterCollection
    {
        private List<OleDbParameter> _parameters = new List<OleDbParameter>();

        public int Count
        {
            get { return _parameters.Count; }
        }

        public OleDbParameter this[int index]
        {
            get { return _parameters[index]; }
        }

        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            OleDbParameter parameter = new OleDbParameter(parameterName, value);
            _parameters.Add(parameter);
            return parameter;
        }
    }

    public sealed class OleDbParameter
    {
        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// Fills a DataTable from a Jet SELECT statement.
    /// </summary>
    public sealed class OleDbDataAdapter : IDisposable
    {
        private SqliteDataAdapter _adapter;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            _adapter = new SqliteDataAdapter(new SqliteCommand(JetSql.ToSqlite(selectCommandText),
                                                               selectConnection.SqliteConnection));
        }

        public int Fill(DataTable dataTable)
        {
            return _adapter.Fill(dataTable);
        }

        public void Dispose()
        {
            _adapter.SelectCommand.Dispose();
            _adapter.Dispose();
        }
    }

    /// <summary>
    /// Turns Jet SQL into SQLite SQL (see the top of this file).
    /// </summary>
    internal static class JetSql
    {
        internal static string ParameterName(int index)
        {
            return "@p" + index.ToString(CultureInfo.InvariantCulture);
        }

        internal static string ToSqlite(string jetSql)
        {
            StringBuilder sql = new StringBuilder();
            string limit = null;
            string previousWord = "";
            int depth = 0;
            int parameter = 0;
            int position = 0;

            while (position < jetSql.Length)
            {
                char c = jetSql[position];

                if (c == '\'' || c == '"' || c == '[')
                {
                    // quoted text or a bracketed name, copied as it is; '' inside quotes is a quote
                    char close = (c == '[') ? ']' : c;
                    int end = jetSql.IndexOf(close, position + 1);
                    while (end >= 0 && close != ']' && end + 1 < jetSql.Length && jetSql[end + 1] == close)
                    {
                        end = jetSql.IndexOf(close, end + 2);
                    }
                    if (end < 0)
                    {
                        throw new InvalidOperationException("Unterminated " + c + " in SQL: " + jetSql);
                    }
                    sql.Append(jetSql, position, end + 1 - position);
                    position = end + 1;
                }
                else if (c == '#')
                {
                    int end = jetSql.IndexOf('#', position + 1);
                    if (end < 0)
                    {
                        throw new InvalidOperationException("Unterminated # in SQL: " + jetSql);
                    }
                    DateTime date = ParseJetDate(jetSql.Substring(position + 1, end - position - 1));
                    sql.Append('\'').Append(date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append('\'');
                    position = end + 1;
                }
                else if (c == '?')
                {
                    sql.Append(ParameterName(parameter++));
                    position++;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int end = position;
                    while (end < jetSql.Length && (char.IsLetterOrDigit(jetSql[end]) || jetSql[end] == '_'))
                    {
                        end++;
                    }
                    string word = jetSql.Substring(position, end - position);
                    position = end;

                    if (string.Equals(word, "TRUE", StringComparison.OrdinalIgnoreCase))
                    {
                        sql.Append("-1");
                    }
                    else if (string.Equals(word, "FALSE", StringComparison.OrdinalIgnoreCase))
                    {
                        sql.Append("0");
                    }
                    else if (string.Equals(word, "TOP", StringComparison.OrdinalIgnoreCase) && depth == 0 && limit == null &&
                             (string.Equals(previousWord, "SELECT", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(previousWord, "DISTINCT", StringComparison.OrdinalIgnoreCase)))
                    {
                        // TOP n moves to the end as LIMIT n
                        int start = position;
                        while (start < jetSql.Length && char.IsWhiteSpace(jetSql[start]))
                        {
                            start++;
                        }
                        end = start;
                        while (end < jetSql.Length && char.IsDigit(jetSql[end]))
                        {
                            end++;
                        }
                        limit = jetSql.Substring(start, end - start);
                        while (end < jetSql.Length && char.IsWhiteSpace(jetSql[end]))
                        {
                            end++;
                        }
                        position = end;
                    }
                    else
                    {
                        sql.Append(word);
                    }
                    previousWord = word;
                }
                else
                {
                    if (c == '(')
                    {
                        depth++;
                    }
                    else if (c == ')')
                    {
                        depth--;
                    }
                    sql.Append(c);
                    position++;
                }
            }

            if (limit != null)
            {
                string statement = sql.ToString().TrimEnd().TrimEnd(';');
                sql.Clear().Append(statement).Append(" LIMIT ").Append(limit);
            }

            return sql.ToString();
        }

        /// <summary>
        /// Reads a #date# literal as Jet does: month first (US order), then the local order, then
        /// day first when the month-first reading is no date (#31/12/2025#).
        /// </summary>
        private static DateTime ParseJetDate(string text)
        {
            DateTime date;
            CultureInfo[] cultures = { CultureInfo.InvariantCulture, CultureInfo.CurrentCulture, CultureInfo.GetCultureInfo("en-GB") };

            foreach (CultureInfo culture in cultures)
            {
                if (DateTime.TryParse(text.Trim(), culture, DateTimeStyles.AllowWhiteSpaces, out date))
                {
                    return date;
                }
            }

            throw new FormatException("Syntax error in date in query expression '#" + text + "#'.");
        }
    }
}
