/*
 * Tests the Crossing methods that grant crossing landmarks by writing an AGV number into the
 * "AGV编号" column of a shared DataSet. A value of "0" in that column means free. BlockCross
 * variants grant, refuse and release, and the tests check their return values and which rows
 * change. Path_Reset frees rows through a separate relation table, and the tests check that it
 * blocks BlockCross while it edits the table. The file also checks that LogFile.SaveLog appends to
 * a dated file and gives up silently when the file is locked.
 */
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class CrossingTests
    {
        /// <summary>
        /// 产线1地标10与产线2地标20交汇：每行是 当前产线/地标 -> 参考产线/地标，外加一行产线3地标30自占
        /// </summary>
        private static DataSet CrossInfo(string resetMode)
        {
            DataTable table = new DataTable();
            foreach (string column in new[] { "当前产线编号", "当前地标编号", "参考产线编号", "参考地标编号", "AGV编号", "复位模式" }) table.Columns.Add(column);
            table.Rows.Add("1", "10", "2", "20", "0", "1");
            table.Rows.Add("2", "20", "1", "10", "0", resetMode);
            table.Rows.Add("3", "30", "3", "30", "0", "1");
            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }

        private static DataSet Relation()
        {
            DataTable table = new DataTable();
            foreach (string column in new[] { "Current_Line_ID", "Current_Landmark", "Reset_Line_ID", "Reset_Landmark" }) table.Columns.Add(column);
            table.Rows.Add("1", "11", "2", "20");
            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            ds.AcceptChanges();
            return ds;
        }

        private static string Holder(DataSet ds, int row)
        {
            return ds.Tables[0].Rows[row]["AGV编号"].ToString();
        }

        /// <summary>
        /// The four method groups share one signature, so every variant runs the same grant and
        /// release scenario.
        /// </summary>
        public static readonly TheoryData<Func<int, int, int, DataSet, int>> Variants = new TheoryData<Func<int, int, int, DataSet, int>>
        {
            Crossing.Crossing.BlockCross, Crossing.Crossing.BlockCross1, Crossing.Crossing.BlockCross2, Crossing.Crossing.BlockCross3,
        };

        [Theory]
        [MemberData(nameof(Variants))]
        public void GrantRefuseAndReleaseAtLandmarkZero(Func<int, int, int, DataSet, int> blockCross)
        {
            DataSet ds = CrossInfo("1");
            Assert.Equal(1, blockCross(1, 10, 7, ds));
            Assert.Equal("7", Holder(ds, 1));
            // AGV 8 is refused at the opposing landmark and receives -7, the negated number of the
            // holder, and nothing is written to row 0.
            Assert.Equal(-7, blockCross(2, 20, 8, ds));
            Assert.Equal("0", Holder(ds, 0));
            Assert.Equal(1, blockCross(1, 10, 7, ds));
            Assert.Equal(1, blockCross(3, 30, 7, ds));
            Assert.Equal("0", Holder(ds, 1));
            Assert.Equal("7", Holder(ds, 2));
            // Landmark 0 returns 2 and releases every row AGV 7 holds, after which AGV 8 is
            // granted 2/20.
            Assert.Equal(2, blockCross(0, 0, 7, ds));
            Assert.Equal("0", Holder(ds, 2));
            Assert.Equal(1, blockCross(2, 20, 8, ds));
        }

        [Theory]
        [InlineData("0", "0")]
        [InlineData("1", "5")]
        public void RefusalReleasesEarlierHoldsOnlyInResetModeZero(string resetMode, string holderAfter)
        {
            DataSet ds = CrossInfo(resetMode);
            Assert.Equal(1, Crossing.Crossing.BlockCross(3, 30, 5, ds));
            Assert.Equal(1, Crossing.Crossing.BlockCross(1, 10, 7, ds));
            // With mode "0" the refusal also frees AGV 5's earlier hold at 3/30; with mode "1" row
            // 2 keeps "5".
            Assert.Equal(-7, Crossing.Crossing.BlockCross(2, 20, 5, ds));
            Assert.Equal(holderAfter, Holder(ds, 2));
        }

        [Fact]
        public void PathResetFreesRelatedRowOfThisAgv()
        {
            DataSet ds = CrossInfo("1");
            Crossing.Crossing.BlockCross(1, 10, 7, ds);
            Assert.Equal(0, Crossing.Crossing.Path_Reset(1, 11, 8, ds, Relation(), 1));
            Assert.Equal("7", Holder(ds, 1));
            Assert.Equal(0, Crossing.Crossing.Path_Reset(1, 12, 7, ds, Relation(), 1));
            Assert.Equal(1, Crossing.Crossing.Path_Reset(1, 11, 7, ds, Relation(), 1));
            Assert.Equal("0", Holder(ds, 1));
        }

        [Fact]
        public void BlockCrossWaitsWhilePathResetChangesTheTable()
        {
            DataSet ds = CrossInfo("1");
            Crossing.Crossing.BlockCross(1, 10, 7, ds);
            bool started = false;
            bool doneDuringReset = true;
            Task<int> other = null;
            // The handler fires on Path_Reset's own thread during its first column write, starts a
            // competing BlockCross and waits up to 300 ms for it.
            ds.Tables[0].ColumnChanged += (sender, e) =>
            {
                // The flag stops the competing call's own column writes from starting another
                // task.
                if (started) return;
                started = true;
                other = Task.Run(() => Crossing.Crossing.BlockCross(3, 30, 8, ds));
                doneDuringReset = other.Wait(300);
            };
            Assert.Equal(1, Crossing.Crossing.Path_Reset(1, 11, 7, ds, Relation(), 1));
            // The competing call did not finish while Path_Reset was editing, so the two calls
            // exclude each other; once the reset returns, it finishes and grants 3/30 to AGV 8.
            Assert.False(doneDuringReset);
            Assert.Equal(1, other.Result);
            Assert.Equal("8", Holder(ds, 2));
        }

        [Fact]
        public void PathIdZeroWorksAsBlockCross()
        {
            DataSet ds = CrossInfo("1");
            // With path id 0 the relation table is ignored and the call grants and refuses exactly
            // as BlockCross does.
            Assert.Equal(1, Crossing.Crossing.Path_Reset(1, 10, 7, ds, Relation(), 0));
            Assert.Equal("7", Holder(ds, 1));
            Assert.Equal(-7, Crossing.Crossing.Path_Reset(2, 20, 8, ds, Relation(), 0));
        }

        [Fact]
        public void SaveLogAppendsLineToDayFileAndGivesUpWhileItIsLocked()
        {
            // MONO_IOMAP 只映射文件路径、不映射目录检查，所以先建好映射后的日志目录
            Directory.CreateDirectory("c:/AGV_LOG");
            // SaveLog names its file after the current day, so the test builds the same name to
            // read it back.
            string file = "c:\\AGV_LOG\\" + DateTime.Now.ToString("yyyy-MM-dd") + "_.log";
            string message = "crossing test " + Guid.NewGuid();
            Crossing.LogFile.SaveLog(message);
            string[] lines = File.ReadAllLines(file);
            // Only the end of the last line is compared, since SaveLog may put text before the
            // message.
            Assert.EndsWith(message, lines[lines.Length - 1]);
            // FileShare.None keeps SaveLog from opening the file; it must return without throwing
            // and without writing.
            using (new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.None))
            {
                Crossing.LogFile.SaveLog(message + " locked");
            }
            Assert.DoesNotContain(message + " locked", File.ReadAllText(file));
        }
    }
}
