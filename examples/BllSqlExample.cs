/*
 * Sends the single SQL argument through BllBase and chooses the call from the statement's first
 * word.
 */
using System;
using System.Data;
using BllSql;

namespace Examples
{
    /// <summary>
    /// 002：sql "SQL"，SELECT 走 ExecuteReadTable 并打印各行，其余走 ExecuteNonQuery 并打印影响行数
    /// </summary>
    public static class BllSqlExample
    {
        public static int Run(string[] args)
        {
            BllBase bll = new BllBase();
            string sql = args[0];
            // Leading spaces and any letter case still match, but a query starting with WITH or
            // SHOW goes to ExecuteNonQuery.
            if (sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                DataTable table = bll.ExecuteReadTable(sql);
                foreach (DataRow row in table.Rows) Console.WriteLine(string.Join("\t", row.ItemArray));
                Console.WriteLine(table.Rows.Count + " 行");
            }
            else
            {
                Console.WriteLine("影响行数: " + bll.ExecuteNonQuery(sql));
            }
            return 0;
        }
    }
}
