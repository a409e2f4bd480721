/*
 * Runs BllBase and SqlHelper against a live MySQL database reached through
 * SqlHelper.GetConnection. Each test builds its own table, so tests share no rows. Together the
 * tests check reading into a table, affected-row counts and how errors surface.
 */
using System.Data;
using BllSql;
using MySqlConnector;
using Xunit;

namespace Tests
{
    public class BllSqlTests
    {
        private readonly BllBase bll = new BllBase();

        private void CreateTable(string name)
        {
            // Dropping first lets a rerun start from the same three rows.
            bll.ExecuteNonQuery("DROP TABLE IF EXISTS " + name);
            bll.ExecuteNonQuery("CREATE TABLE " + name + " (id INT PRIMARY KEY, name VARCHAR(20))");
            for (int i = 1; i <= 3; i++)
            {
                // Names containing an apostrophe show that parameter values round-trip without
                // quoting trouble.
                SqlHelper.ExecuteNonQuery(SqlHelper.GetConnection(), CommandType.Text, "INSERT INTO " + name + " VALUES (@id, @name)",
                    new MySqlParameter("@id", i), new MySqlParameter("@name", "AGV'" + i));
            }
        }

        [Fact]
        public void TableIsCreatedAndReadBack()
        {
            CreateTable("test_read");
            DataTable table = bll.ExecuteReadTable("SELECT id, name FROM test_read ORDER BY id");
            Assert.Equal(3, table.Rows.Count);
            Assert.Equal("AGV'2", table.Rows[1]["name"]);
            DataSet ds = SqlHelper.ExecuteDataset(SqlHelper.GetConnection(), CommandType.Text, "SELECT name FROM test_read WHERE id = @id", new MySqlParameter("@id", 3));
            Assert.Equal("AGV'3", ds.Tables[0].Rows[0][0]);
        }

        [Fact]
        public void UpdateReturnsAffectedRows()
        {
            CreateTable("test_update");
            // The ids run 1 to 3, so "id > 1" updates two rows and "id > 5" updates none.
            Assert.Equal(2, bll.ExecuteNonQuery("UPDATE test_update SET name = 'x' WHERE id > 1"));
            Assert.Equal(0, bll.ExecuteNonQuery("UPDATE test_update SET name = 'x' WHERE id > 5"));
        }

        [Fact]
        public void BadStatementSurfacesDatabaseError()
        {
            // Errors are not swallowed: the MySqlException reaches the caller, and its message
            // names the missing table.
            MySqlException ex = Assert.Throws<MySqlException>(() => bll.ExecuteReadTable("SELECT * FROM no_such_table"));
            Assert.Contains("no_such_table", ex.Message);
        }
    }
}
