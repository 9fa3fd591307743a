/*
 * Wraps one Visual FoxPro OLE DB connection, opened in the constructor from a data path, and runs
 * commands through it. It also reads and writes key/value rows in a setup table, matching key
 * names without regard to case. Every method uses the same connection. checkTableForColumn and
 * exec_nonquery close and dispose it when they finish, so later calls on that instance have no
 * open connection. exec_query and the setting methods leave it open.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Windows.Forms;

namespace FoxDB
{
    partial class FoxDB
    {
        /// <summary>
        /// Opened once by the constructor and shared by every method; no method reopens it.
        /// </summary>
        private OleDbConnection OleConnection;

        /// <summary>
        /// The constructor appends pPath directly, so a path of C:\data\x.dbc yields a connection
        /// string ending in Data Source=C:\data\x.dbc.
        /// </summary>
        private string dbProvider = @"Provider=VFPOLEDB.1;Data Source=";

        /// <summary>
        /// Opening happens here, so a bad path or an unavailable provider raises from the
        /// constructor and no instance is created.
        /// </summary>
        public FoxDB(string pPath)
        {
            try
            {
                OleConnection = new OleDbConnection();
                dbProvider = dbProvider + pPath;
                OleConnection.ConnectionString = dbProvider;
                OleConnection.Open();
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public bool checkTableForColumn(string strTable, string strColumn)
        {
            bool IsPresent = false;
            try
            {
                // The restriction array is catalog, schema, table and column; only the table is
                // set, so the rows list every column of strTable, and an unknown table gives no
                // rows and so false.
                DataTable dt = OleConnection.GetSchema(OleDbMetaDataCollectionNames.Columns, new string[] {null,null,strTable,null});
                OleConnection.Close();
                OleConnection.Dispose();
                foreach (DataRow dr in dt.Rows)
                {
                    // Both sides are lowercased, so ORDER_ID matches order_id. The loop continues
                    // after a hit, but the result can only change from false to true.
                    if (dr["column_name"].ToString().ToLower()==strColumn.ToLower())
                    {
                        IsPresent = true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return IsPresent;
        }

        public int exec_nonquery(string query)
        {
            try
            {
                OleDbCommand m_OleDbCommand = new OleDbCommand();
                m_OleDbCommand.Connection = OleConnection;
                m_OleDbCommand.CommandText = query;
                m_OleDbCommand.CommandType = CommandType.Text;
                // Returns the provider's affected-row count. The connection is closed and disposed
                // before the count is returned.
                int RowsAffected = m_OleDbCommand.ExecuteNonQuery();
                OleConnection.Close();
                OleConnection.Dispose();
                m_OleDbCommand.Dispose();
                return RowsAffected;
            }
            catch (Exception err) {
                    throw err;
            }
        }

        public OleDbDataReader exec_query(string query)
        {
            try
            {
                OleDbCommand m_OleDbCommand = new OleDbCommand(query, OleConnection);
                // The returned reader stays bound to the shared open connection, and the caller
                // must close it.
                return m_OleDbCommand.ExecuteReader();
            }
            catch (Exception err) {
                throw err;
            }
        }

        public string getLocalSetting(string key_name)
        {
            string value = "";
            OleDbDataReader OleReader = null;
            bool boolNoRow = false;
            try {
                // OLE DB parameters are positional, so only the ? position counts, not the name. A
                // null key is sent as an empty string, and upper() on both sides makes the match
                // case-insensitive.
                OleDbCommand com = new OleDbCommand("SELECT * FROM setup where upper(key_name) = upper(?)", this.OleConnection);
                com.Parameters.AddWithValue("key_name", key_name ?? "");
                OleReader = com.ExecuteReader();
                // Recording whether Read found a row lets the catch tell a missing key from a
                // failed read. With no row, GetString throws and the defaults apply.
                boolNoRow = !OleReader.Read();
                // Column index 1, the second column of setup, is taken as the value. Surrounding
                // spaces are trimmed, since FoxPro character fields are padded to their width.
                value = OleReader.GetString(1).Trim();
                return value;
            }catch(Exception ex) {
                // A missing key leaves no row to read; then "windowstatus" defaults to "1" and
                // every other key to "0".
                if (boolNoRow)
                {
                    // This test is exact and case-sensitive, unlike the query. A missing
                    // WindowStatus therefore returns "0", while a missing windowstatus returns
                    // "1".
                    if (key_name == "windowstatus")
                    {
                        return "1";
                    }
                    else
                    {
                        return "0";
                    }
                }
                else
                {
                    // A row was found, but its value could not be read as a string, such as a null
                    // field. The key and the provider message are combined into a new exception.
                    throw new Exception("Could not read a value for key " + key_name + System.Environment.NewLine + ex.Message);
                }
            } finally {
                // Closing the reader on every path frees the shared connection for the next
                // command.
                if (OleReader != null)
                {
                    OleReader.Close();
                }
            }
        }

        public bool is64BitHost()
        {
            bool is64Bit = false;
            // The ProgramFiles(x86) variable exists on 64-bit Windows even for a 32-bit process,
            // so either test alone marks the host 64-bit. An 8-byte pointer means the process
            // itself is 64-bit.
            if (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("ProgramFiles(x86)")))
            {
                is64Bit = true;
            }
            if (IntPtr.Size == 8)
            {
                is64Bit = true;
            }
            return is64Bit;
        }
        internal void setLocalSetting(string key_name, string value) {
            // The command first sets DELETED OFF so the lookup also sees rows marked deleted. A
            // deleted key then counts as existing and is recalled, rather than inserted again.
            OleDbCommand cmd = new OleDbCommand("SET DELETED OFF; SELECT key_name FROM setup WHERE upper(key_name) = upper(?)", this.OleConnection);
            cmd.Parameters.AddWithValue("key_name", key_name ?? "");
            try {
                OleDbDataReader reader = cmd.ExecuteReader();
                bool boolKeyExists = reader.HasRows;
                reader.Close();
                if(boolKeyExists) {
                    try {
                        try {
                        // RECALL clears the deletion mark on matching rows, so the updated row is
                        // visible again afterwards.
                        cmd = new OleDbCommand("RECALL ALL FOR upper(key_name) = upper(?) IN setup", this.OleConnection);
                        cmd.Parameters.AddWithValue("key_name", key_name ?? "");
                        cmd.ExecuteNonQuery();
                        } catch(Exception ex) {
                            DisplayOleDbErrorCollection(ex);
                            throw;
                        }

				    } finally {
                        // Being in finally, the update runs even when the recall fails; that
                        // failure, already shown in a message box, is rethrown after the update.
                        // Parameters are positional, so value must be added before key_name to
                        // match the two ? marks.
                        cmd = new OleDbCommand(@"UPDATE setup SET `VALUE` = ? WHERE upper(key_name) = upper(?)", this.OleConnection);
                        cmd.Parameters.AddWithValue("value", value ?? "");
                        cmd.Parameters.AddWithValue("key_name", key_name ?? "");
                        cmd.ExecuteNonQuery();
				    }
			    } else {
                    // The insert relies on setup's columns being in key-then-value order, the same
                    // order in which the parameters are added.
                    cmd = new OleDbCommand(@"INSERT INTO setup VALUES (?, ?)", this.OleConnection);
                    cmd.Parameters.AddWithValue("key_name", key_name ?? "");
                    cmd.Parameters.AddWithValue("value", value ?? "");
				    cmd.ExecuteNonQuery();
			    }
            } catch (Exception ex) {
                throw;
            }
        }

        /// <summary>
        /// Shows each OLE DB error that the exception carries; any other exception shows its message.
        /// </summary>
        private void DisplayOleDbErrorCollection(Exception ex)
        {
            OleDbException oleEx = ex as OleDbException;
            if (oleEx == null)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            StringBuilder errorMessages = new StringBuilder();
            for (int i = 0; i < oleEx.Errors.Count; i++)
            {
                errorMessages.AppendLine("Index #" + i);
                errorMessages.AppendLine("Message: " + oleEx.Errors[i].Message);
                errorMessages.AppendLine("Native: " + oleEx.Errors[i].NativeError);
                errorMessages.AppendLine("Source: " + oleEx.Errors[i].Source);
                errorMessages.AppendLine("SQL: " + oleEx.Errors[i].SQLState);
            }
            MessageBox.Show(errorMessages.ToString());
        }
    }
}
