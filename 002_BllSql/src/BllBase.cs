/*
 * Runs plain SQL text over a connection from the inherited helper, returning either a table or the
 * helper's integer result.
 */
using System.Data;

namespace BllSql
{
    public class BllBase:SqlHelper
    {
        public DataTable ExecuteReadTable(string Sql)
        {
            var objCon = GetConnection();
            var ds = ExecuteDataset(objCon, CommandType.Text, Sql);
            // Only the first result set is returned; any others are dropped.
            return ds.Tables[0];
        }
        public int ExecuteNonQuery(string Sql)
        {
            var objCon = GetConnection();
           return ExecuteNonQuery(objCon, CommandType.Text, Sql);
        }
    }
}
