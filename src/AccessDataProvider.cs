/*
 * Static helpers that run SQL against an OLE DB connection held by the caller, so that a database
 * can be opened, queried and updated. Callers open the connection with OpenConnection, then read
 * scalars through SelectObject and its typed wrappers, fill DataTables, or run statements through
 * Update, and finish with CloseConnection. Connections and tables are passed by ref so a method
 * can create a new object or null the caller's variable. Query and update methods do nothing when
 * the connection is not open and return their default instead, while exceptions from the provider
 * are rethrown to the caller.
 */
using System;
using System.Data.OleDb;
using System.Data;

namespace BRAROZO.Updates.Client
{
    class AccessDataProvider
    {
        #region Connection methods

        /// <summary>
        /// Opens a connection the specified connection
        /// Creates a new one if the specified one is null
        /// </summary>
        public static bool OpenConnection(ref OleDbConnection connection,
            string connectionString)
        {
            /* Returns true if the connection is successfully opened
             * false otherwise */
            try
            {
                // A null connection is built from the connection string; because it is passed by
                // ref, the caller's variable holds the new connection even if Open then throws.
                if (connection == null)
                {
                    connection = new OleDbConnection(connectionString);
                }

                // An already open connection is left as it is, so repeated calls reuse it without
                // reopening.
                if (!ConnectionIsOpen(ref connection))
                {
                    connection.Open();
                }
            }
            catch (Exception e)
            {
                // Failures such as a bad connection string or a missing data source are logged and
                // rethrown, so the caller gets the exception and not a false result.
                Log.LogEvent("Error opening connection: " + e.Message);
                throw e;
            }

            /* Return if the connection is open or not */
            return ConnectionIsOpen(ref connection);
        }

        /// <summary>
        /// Returns true if the specified connection is open
        /// false otherwise
        /// </summary>
        public static bool ConnectionIsOpen(ref OleDbConnection connection)
        {
            /* Returns true if the connection is open
             * false otherwise */
            bool retVal = false;

            try
            {
                /* If the connection != null */
                if (connection != null)
                {
                    /* If the connection is open, state reflects this */
                    retVal = connection.State == ConnectionState.Open;
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            // False for a null connection and for every state other than Open, for example Closed,
            // Connecting or Broken.
            return retVal;
        }

        public static bool CloseConnection(ref OleDbConnection connection)
        {
            // This overload always disposes, so afterwards the caller's variable is null.
            return CloseConnection(ref connection, true);
        }

        /// <summary>
        /// Closes the specified connection
        /// </summary>
        public static bool CloseConnection(ref OleDbConnection connection, bool dispose)
        {
            try
            {
                // A null connection is not an error: nothing is done and the method reports
                // success.
                if (connection != null) /* Check for null before we try closing the connection */
                {
                    if (connection.State != ConnectionState.Closed) /* No sense closing a closed connection */
                    {
                        connection.Close();
                    }

                    // Disposing also nulls the caller's reference, so a later OpenConnection with
                    // the same variable builds a fresh connection from the string.
                    if (dispose)
                    {
                        connection.Dispose();
                        connection = null;
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            // With dispose the result is true whenever the reference ended null, which includes a
            // connection that was null on entry.
            if (dispose)
            {
                return connection == null;
            }
            // Without dispose a null connection counts as closed too.
            return connection == null || connection.State == ConnectionState.Closed;
        }

        /// <summary>
        /// Gives "Null" for a null connection, otherwise the enum name, such as "Open" or "Closed".
        /// </summary>
        private static string GetConnectionState(ref OleDbConnection connection)
        {
            /* Returns the connection state to the user friendly */
            string retval;

            if (connection == null) /* Have to check for null since ConnectionState cannot be null */
            {
                retval = "Null";
            }
            else
            {
                /* We should only get here if we can actually determine the state of the specified connection */
                retval = connection.State.ToString();
            }

            return retval;
        }

        #endregion Connection methods

        #region DataTable methods

        /// <summary>
        /// Open the datatable (raw table)
        /// </summary>
        public static bool OpenDataTable(ref OleDbConnection connection, ref DataTable table, string tableName, string selectSql)
        {
            bool retVal = false;

            // A null table is created with the given name; an existing table is filled in place,
            // so rows from earlier fills stay and the new rows are added to them.
            if (table == null)
            {
                table = new DataTable(tableName);
            }

            // When the connection is not open nothing is queried and false is returned, yet a
            // table created above stays assigned to the caller.
            if (ConnectionIsOpen(ref connection))
            {
                OleDbDataAdapter adapter = null;

                try
                {
                    adapter = new OleDbDataAdapter(selectSql, connection);
                    try
                    {
                        // Fill leaves the already open connection open, adds the result rows and
                        // builds columns from the result when the table has none.
                        adapter.Fill(table);
                        retVal = true;
                    }
                    finally
                    {
                        // The inner finally releases the adapter whether or not Fill throws; the
                        // outer catch then rethrows.
                        adapter.Dispose();
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    adapter = null;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Closes the specified data table
        /// </summary>
        public static bool CloseDataTable(ref DataTable table)
        {
            try
            {
                // A null table is skipped; either way the result is true because the caller's
                // reference ends null.
                if (table != null)
                {
                    table.Dispose();
                    table = null;
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return (table == null);
        }


        #endregion DataTable methods

        #region Select methods

        /// <summary>
        /// Runs a scalar query and gives -1 when there is no row, the value is NULL, or the
        /// connection is not open.
        /// </summary>
        public static int SelectCount(ref OleDbConnection connection, string selectSql)
        {
            return SelectInteger(ref connection, selectSql);
        }

        public static int SelectInteger(ref OleDbConnection connection, string selectSql)
        {
            return SelectInteger(ref connection, selectSql, -1);
        }

        /// <summary>
        /// Example: SELECT MAX(Id) over an empty table yields DBNull, so defaultValue is returned;
        /// a stored 7.5 becomes 8 through Convert.ToInt32, and text that is not a number throws
        /// FormatException.
        /// </summary>
        public static int SelectInteger(ref OleDbConnection connection, string selectSql, int defaultValue)
        {
            object value = SelectObject(ref connection, selectSql);

            if (value == null)
            {
                return defaultValue;
            }
            else if (value == DBNull.Value)
            {
                return defaultValue;
            }
            else
            {
                return Convert.ToInt32(value);
            }
        }

        public static string SelectString(ref OleDbConnection connection, string selectSql)
        {
            return SelectString(ref connection, selectSql, "");
        }

        public static string SelectString(ref OleDbConnection connection, string selectSql, string defaultValue)
        {
            object value = SelectObject(ref connection, selectSql);

            if (value == null)
            {
                return defaultValue;
            }
            else if (value == DBNull.Value)
            {
                return defaultValue;
            }
            else
            {
                // Any value that is not null, numbers and dates included, becomes text through
                // Convert.ToString with the current culture.
                return Convert.ToString(value);
            }
        }

        /// <summary>
        /// DateTime.MinValue is returned for no row, a closed connection or a NULL value, as
        /// ReadDBDate does for DBNull.
        /// </summary>
        public static DateTime SelectDateTime(ref OleDbConnection connection, string selectSql)
        {
            object value = SelectObject(ref connection, selectSql);

            if (value == null)
            {
                return DateTime.MinValue;
            }
            else if (value == DBNull.Value)
            {
                return DateTime.MinValue;
            }
            else
            {
                // A value that cannot be converted throws instead of falling back to MinValue.
                return Convert.ToDateTime(value);
            }
        }

        /// <summary>
        /// Returns the first column of the first row; null means no row or a closed connection,
        /// while DBNull.Value means the row held NULL, which is why each typed wrapper checks both.
        /// </summary>
        public static object SelectObject(ref OleDbConnection connection, string selectSql)
        {
            object retVal = null;

            if (ConnectionIsOpen(ref connection))
            {
                OleDbCommand command = null;

                try
                {
                    command = new OleDbCommand(selectSql, connection);
                    try
                    {
                        retVal = command.ExecuteScalar();
                    }
                    finally
                    {
                        // The command is disposed even when ExecuteScalar throws.
                        command.Dispose();
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    command = null;
                }
            }

            return retVal;
        }

        /// <summary>
        /// The ReadDB helpers take a value already read from a row, such as DataRow[column]; DBNull
        /// is replaced by defaultValue before conversion to the target type.
        /// </summary>
        public static string ReadDBString(ref object databaseValue, string defaultValue)
        {
            return Convert.ToString(ReadDBObject(ref databaseValue, defaultValue));
        }

        public static string ReadDBString(ref object databaseValue, string defaultValue, bool trim)
        {
            // With trim set, surrounding whitespace is removed after conversion, so "ABC  "
            // becomes "ABC".
            if (trim)
            {
                return Convert.ToString(ReadDBObject(ref databaseValue, defaultValue)).Trim();
            }
            else
            {
                return Convert.ToString(ReadDBObject(ref databaseValue, defaultValue));
            }
        }

        /// <summary>
        /// Convert.ToInt16 throws OverflowException for a stored number outside -32768 to 32767.
        /// </summary>
        public static short ReadDBShort(ref object databaseValue, short defaultValue)
        {
            return (Convert.ToInt16(ReadDBObject(ref databaseValue, defaultValue)));
        }

        public static int ReadDBInteger(ref object databaseValue, int defaultValue)
        {
            return (Convert.ToInt32(ReadDBObject(ref databaseValue, defaultValue)));
        }

        public static double ReadDBDouble(ref object databaseValue, double defaultValue)
        {
            return (Convert.ToDouble(ReadDBObject(ref databaseValue, defaultValue)));
        }

        public static decimal ReadDBDecimal(ref object databaseValue, decimal defaultValue)
        {
            return (Convert.ToDecimal(ReadDBObject(ref databaseValue, defaultValue)));
        }

        public static bool ReadDBBool(ref object databaseValue, bool defaultValue)
        {
            return Convert.ToBoolean(ReadDBObject(ref databaseValue, defaultValue));
        }

        public static DateTime ReadDBDate(ref object databaseValue)
        {
            return Convert.ToDateTime(ReadDBObject(ref databaseValue, DateTime.MinValue));
        }

        public static DateTime ReadDBDate(ref object databaseValue, DateTime defaultValue)
        {
            return Convert.ToDateTime(ReadDBObject(ref databaseValue, defaultValue));
        }

        /// <summary>
        /// Only DBNull.Value is swapped for the default; a plain null reference is returned
        /// unchanged, and the typed wrappers then pass it to Convert, which gives 0, false, an
        /// empty string or DateTime.MinValue.
        /// </summary>
        public static object ReadDBObject(ref object databaseValue, object defaultValue)
        {
            try
            {
                if (databaseValue != DBNull.Value)
                {
                    return databaseValue;
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return defaultValue;
        }

        #endregion Select methods

        #region Update methods

        /// <summary>
        /// Returns the count from ExecuteNonQuery; it is 0 when the connection is not open, so 0
        /// alone does not show whether the statement ran.
        /// </summary>
        public static int Update(ref OleDbConnection connection, string updateSql)
        {
            int rowsAffected = 0;

            if (ConnectionIsOpen(ref connection))
            {
                OleDbCommand command = null;

                try
                {
                    command = new OleDbCommand(updateSql, connection);
                    try
                    {
                        rowsAffected = command.ExecuteNonQuery();
                    }
                    finally
                    {
                        command.Dispose();
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    command = null;
                }
            }

            return rowsAffected;
        }

        #endregion Update methods
    }
}
