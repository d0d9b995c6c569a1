/*
 * Runs a named MySQL stored procedure and returns everything it selects as a DataSet.
 */
using System.Data;
using MySqlConnector;

namespace EmailComponent
{
    public class GetEmailIdsFromDB
    {
        public string connectionString;
        public string storedProcName;

        public DataSet GetMailIds()
        {
            DataSet ds = new DataSet();
            using (MySqlConnection connection = new MySqlConnection(this.connectionString))
            using (MySqlCommand command = new MySqlCommand(this.storedProcName, connection))
            {
                command.CommandType = CommandType.StoredProcedure;
                // Fill opens and closes the connection itself, so no Open call is needed; each
                // result set becomes one table.
                new MySqlDataAdapter(command).Fill(ds);
            }
            return ds;
        }
    }
}
