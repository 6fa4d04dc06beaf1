using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;

namespace POSMySQL.POSControl
{
    /// <summary>
    /// Opens the back office's database connection and runs list queries on it.
    /// </summary>
    public class CDBUtil
    {
        /// <summary>
        /// Opens a connection with the connection string "POSMySQL" of Web.config. The caller
        /// closes it.
        /// </summary>
        public MySqlConnection EstablishConnection()
        {
            MySqlConnection conn = new MySqlConnection(ConfigurationManager.ConnectionStrings["POSMySQL"].ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Runs a query on an open connection and returns its rows.
        /// </summary>
        public DataTable List(string query, MySqlConnection conn)
        {
            DataTable dtb = new DataTable();
            MySqlDataAdapter adapter = new MySqlDataAdapter(query, conn);
            adapter.Fill(dtb);
            return dtb;
        }
    }
}
