/*
 * A thin layer over MySqlConnector. GetConnection reads the connection string from configuration,
 * and CreateCommand ties the text, type and parameters to the caller's connection. ExecuteDataset
 * or ExecuteNonQuery then runs that command. The connection is left closed after each call, so one
 * object can serve many calls.
 */
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace BllSql
{
    /// <summary>
    /// MariaDB/MySQL 访问，连接串取调用程序配置文件中名为 "BllSql" 的 connectionStrings 项；每次调用打开并关闭传入的连接
    /// </summary>
    public class SqlHelper
    {
        public static MySqlConnection GetConnection()
        {
            // With no "BllSql" entry the indexer returns null, so this line throws
            // NullReferenceException rather than a configuration error.
            return new MySqlConnection(ConfigurationManager.ConnectionStrings["BllSql"].ConnectionString);
        }

        private static MySqlCommand CreateCommand(MySqlConnection connection, CommandType commandType, string commandText, MySqlParameter[] commandParameters)
        {
            MySqlCommand command = new MySqlCommand(commandText, connection);
            command.CommandType = commandType;
            command.Parameters.AddRange(commandParameters);
            return command;
        }

        public static DataSet ExecuteDataset(MySqlConnection connection, CommandType commandType, string commandText, params MySqlParameter[] commandParameters)
        {
            using (MySqlCommand command = CreateCommand(connection, commandType, commandText, commandParameters))
            {
                DataSet ds = new DataSet();
                // The connection must arrive closed, because it is opened here unconditionally.
                // Since it is already open, Fill leaves it open, and the finally below closes it
                // even when the query throws.
                connection.Open();
                try
                {
                    new MySqlDataAdapter(command).Fill(ds);
                }
                finally
                {
                    connection.Close();
                }
                return ds;
            }
        }

        public static int ExecuteNonQuery(MySqlConnection connection, CommandType commandType, string commandText, params MySqlParameter[] commandParameters)
        {
            using (MySqlCommand command = CreateCommand(connection, commandType, commandText, commandParameters))
            {
                connection.Open();
                try
                {
                    return command.ExecuteNonQuery();
                }
                finally
                {
                    connection.Close();
                }
            }
        }
    }
}
