/*
 * Arbitrates crossing resources among AGVs by rewriting the AGV编号 column of table 0 in a DataSet
 * the caller owns and keeps. In that column 0 marks a row as free and a positive value names the
 * AGV holding it. BlockCross and its numbered twins run one claim-or-wait rule: the 当前 columns
 * decide whether the request may go ahead, and the 参考 columns pick which rows it claims.
 * Path_Reset frees rows listed in a reset-relation table for a path and landmark, or falls back to
 * BlockCross when Path_ID is 0 or less. Every entry point locks the same object, so calls through
 * this class run one at a time.
 */
using System;
using System.Data;

namespace Crossing
{
    public class Crossing
    {
        /// <summary>
        /// Guards Path_Reset; obj_blockcross is this same object, so Path_Reset and the
        /// BlockCross variants exclude each other.
        /// </summary>
        private static object obj = new object();
        /// <summary>
        /// 路径复位
        /// </summary>
        public static int Path_Reset(int Line_ID, int Landmark_ID, int Agv_Id, DataSet ds_CrossInfo, DataSet ds_Reset_Relation, int Path_ID)
        {
            lock (obj)
            {
                // Stays 0 unless at least one cross row is freed below.
                int ret = 0;
                if (Path_ID > 0)//按照路径复位
                {

                    try
                    {
                        DataView DvPath = new DataView(ds_Reset_Relation.Tables[0]);
                        // The filter matches Current_Line_ID against Path_ID, not Line_ID. Line_ID
                        // is only used by the BlockCross fallback.
                        DvPath.RowFilter = "Current_Line_ID= " + Path_ID + " and Current_Landmark= " + Landmark_ID;
                        // OriginalRows shows unchanged rows, deleted rows and modified rows at
                        // their original values, and leaves out rows added since the last
                        // AcceptChanges. The filter therefore matches on the relation table's
                        // original values.
                        DvPath.RowStateFilter = DataViewRowState.OriginalRows;
                        // ToTable copies the filtered rows, so the loops below read a snapshot
                        // that edits to the relation table cannot disturb.
                        DataTable dt_Dv = DvPath.ToTable();
                        if (dt_Dv.Rows.Count == 0)
                        {
                            return 0;
                        }

                        for (int i = 0; i < dt_Dv.Rows.Count; i++)
                        {
                            for (int k = 0; k < ds_CrossInfo.Tables[0].Rows.Count; k++)
                            {
                                // The match is by string, so the stored cross values must read
                                // exactly like the relation values and like Agv_Id.ToString().
                                // Every cross row that matches is freed, and a row hit again by a
                                // later relation row simply no longer matches.
                                if (dt_Dv.Rows[i]["Reset_Line_ID"].ToString() == ds_CrossInfo.Tables[0].Rows[k]["当前产线编号"].ToString() &&
                                    dt_Dv.Rows[i]["Reset_Landmark"].ToString() == ds_CrossInfo.Tables[0].Rows[k]["当前地标编号"].ToString() &&
                                   ds_CrossInfo.Tables[0].Rows[k]["AGV编号"].ToString() == Agv_Id.ToString())
                                {
                                    {
                                        ds_CrossInfo.Tables[0].Rows[k]["AGV编号"] = 0;
                                        ret = 1;
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {

                    }

                    // Any exception in the block above is swallowed. The caller then gets 0, or 1
                    // if some row had already been freed, and rows freed before the failure stay
                    // freed.
                    return ret;
                }
                else
                {
                    // BlockCross locks the same object this thread already holds, and C# locks are
                    // reentrant for the owning thread, so this nested call does not deadlock.
                    ret = BlockCross(Line_ID, Landmark_ID, Agv_Id, ds_CrossInfo);
                    return ret;
                }
            }
        }
        /// <summary>
        /// Shared by all four BlockCross variants and Path_Reset, so they serialise against one
        /// another.
        /// </summary>
        static object obj_blockcross = obj;

        /// <summary>
        /// Public entry point: it takes the shared lock, so a claim cannot interleave with
        /// Path_Reset or another claim.
        /// </summary>
        public static int BlockCross(int AssemblyLineID, int LandMarkID, int agv_no, DataSet ds_CrossInfo)
        {
            // obj_blockcross gets its value from obj, which works only because static field
            // initialisers run in textual order and obj is declared first. If the two were
            // swapped, obj_blockcross would be null and lock would throw ArgumentNullException.
            lock (obj_blockcross)
            {
                return blockcross(AssemblyLineID, LandMarkID, agv_no, ds_CrossInfo);
            }
        }

        /// <summary>
        /// Returns 2 after a full release, 1 when the request was granted, 0 when no row sits at
        /// the requested 当前 location, and the negated AGV number of a blocking vehicle otherwise.
        /// Table 0 is edited in place.
        /// </summary>
        private static int blockcross(int AssemblyLineID, int LandMarkID, int agv_no, DataSet ds_CrossInfo)
        {
            string LandMarkNameList = "";
            int count = 0;
            // The default "1" only matters if nothing sets reason. Because a blocking row always
            // sets it, the release-on-block below happens only when that row's 复位模式 is "0".
            string reason = "1";
            int ii;
            if (LandMarkID == 0)//说明出发站是0 则把所有的复位处理掉
            {
                for (ii = 0; ii < ds_CrossInfo.Tables[0].Rows.Count; ii++)
                {
                    // AGV编号 must parse as an Int16 (-32768..32767). Otherwise Convert throws out
                    // of this method, and rows already freed stay freed.
                    if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"].ToString()) == agv_no)
                    {
                        ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"] = 0;
                        LandMarkNameList = LandMarkNameList + ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString();
                    }
                }
                // Returns 2, a code the claim path never produces, so callers can tell a full
                // release apart from a grant.
                return 2;
            }

            // Scans only rows whose 当前 columns equal the request, compared as strings. A stored
            // "05" would not match landmark 5.
            foreach (DataRow item in ds_CrossInfo.Tables[0].Rows)
            {
                if (item["当前产线编号"].ToString() == AssemblyLineID.ToString() &&
                    item["当前地标编号"].ToString() == LandMarkID.ToString() &&
                    Convert.ToInt16(item["AGV编号"].ToString()) > 0 &&
                    Convert.ToInt16(item["AGV编号"].ToString()) != agv_no)
                {
                    count = 0 - Convert.ToInt16(item["AGV编号"].ToString());
                    reason = item["复位模式"].ToString();
                    break;
                }
                else if (item["当前产线编号"].ToString() == AssemblyLineID.ToString() &&
                    item["当前地标编号"].ToString() == LandMarkID.ToString() &&
                    (Convert.ToInt16(item["AGV编号"].ToString()) == 0 || Convert.ToInt16(item["AGV编号"].ToString()) == agv_no))
                {
                    // Free rows and rows already held by the requester each add one. Two such rows
                    // give count 2.
                    count = count + 1;
                    reason = item["复位模式"].ToString();
                }
                else if (item["当前产线编号"].ToString() == AssemblyLineID.ToString() &&
                item["当前地标编号"].ToString() == LandMarkID.ToString())
                {
                    // Only rows at this location holding a negative AGV number, other than agv_no
                    // itself, reach here. They change reason but not count.
                    reason = item["复位模式"].ToString();
                }
            }
            // Clamps any grant to 1. After this, count is 1, 0, or a negative AGV number.
            if (count > 1)//资源标志不承让
            {
                count = 1;
            }
            // Second pass, matched on the 参考 columns compared as Int16. These may name different
            // rows than the 当前 columns checked above.
            for (ii = 0; ii < ds_CrossInfo.Tables[0].Rows.Count; ii++)
            {
                if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString()) == AssemblyLineID &&
                    Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString()) == LandMarkID)
                {
                    // When count is not 1, rows at the requested reference stay as they are, and
                    // the else branch is skipped for them too.
                    if (count == 1)
                    {
                        ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"] = agv_no;
                        LandMarkNameList = LandMarkNameList + ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString() + " used!" + agv_no.ToString() + "  ";

                        continue;
                    }
                }
                else if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"].ToString()) == agv_no &&
                    (reason == "0" || count == 1 || count == 0))
                {
                    // Frees the requester's rows elsewhere on a grant or when nothing was found
                    // (count 0). On a block they are freed only when the blocker's mode is "0".
                    // For example, AGV 3 blocked by AGV 7 under mode "1" keeps its old rows and
                    // gets -7.
                    ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"] = 0;
                    LandMarkNameList = LandMarkNameList + ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString() + " clear!" + agv_no.ToString() + "  ";
                    continue;
                }
            }
            // The caller reads this code to decide whether the AGV may proceed, and a negative
            // value also names the blocking vehicle.
            return count;
        }

        /// <summary>
        /// Takes the same lock as BlockCross and Path_Reset, so this variant and all the others
        /// exclude one another.
        /// </summary>
        public static int BlockCross1(int AssemblyLineID, int LandMarkID, int agv_no, DataSet ds_CrossInfo)
        {
            lock (obj_blockcross)
            {
                return blockcross1(AssemblyLineID, LandMarkID, agv_no, ds_CrossInfo);
            }
        }

        /// <summary>
        /// Repeats blockcross step by step, with the same return codes and the same in-place edits
        /// of table 0.
        /// </summary>
        private static int blockcross1(int AssemblyLineID, int LandMarkID, int agv_no, DataSet ds_CrossInfo)
        {
            string LandMarkNameList = "";
            int count = 0;
            string reason = "1";
            int ii;
            if (LandMarkID == 0)//说明出发站是0 则把所有的复位处理掉
            {
                for (ii = 0; ii < ds_CrossInfo.Tables[0].Rows.Count; ii++)
                {
                    if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"].ToString()) == agv_no)
                    {
                        ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"] = 0;
                        LandMarkNameList = LandMarkNameList + ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString();
                    }
                }
                // As in blockcross, 2 marks that every row held by agv_no was freed.
                return 2;
            }

            foreach (DataRow item in ds_CrossInfo.Tables[0].Rows)
            {
                if (item["当前产线编号"].ToString() == AssemblyLineID.ToString() &&
                    item["当前地标编号"].ToString() == LandMarkID.ToString() &&
                    Convert.ToInt16(item["AGV编号"].ToString()) > 0 &&
                    Convert.ToInt16(item["AGV编号"].ToString()) != agv_no)
                {
                    count = 0 - Convert.ToInt16(item["AGV编号"].ToString());
                    reason = item["复位模式"].ToString();
                    break;
                }
                else if (item["当前产线编号"].ToString() == AssemblyLineID.ToString() &&
                    item["当前地标编号"].ToString() == LandMarkID.ToString() &&
                    (Convert.ToInt16(item["AGV编号"].ToString()) == 0 || Convert.ToInt16(item["AGV编号"].ToString()) == agv_no))
                {
                    count = count + 1;
                    reason = item["复位模式"].ToString();
                }
                else if (item["当前产线编号"].ToString() == AssemblyLineID.ToString() &&
                item["当前地标编号"].ToString() == LandMarkID.ToString())
                {
                    reason = item["复位模式"].ToString();
                }
            }
            // Same clamp as in blockcross, leaving 1, 0 or a negated blocking AGV number.
            if (count > 1)//资源标志不承让
            {
                count = 1;
            }
            for (ii = 0; ii < ds_CrossInfo.Tables[0].Rows.Count; ii++)
            {
                if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString()) == AssemblyLineID &&
                    Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString()) == LandMarkID)
                {
                    if (count == 1)
                    {
                        ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"] = agv_no;
                        LandMarkNameList = LandMarkNameList + ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString() + " used!" + agv_no.ToString() + "  ";

                        continue;
                    }
                }
                else if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"].ToString()) == agv_no &&
                    (reason == "0" || count == 1 || count == 0))
                {
                    ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"] = 0;
                    LandMarkNameList = LandMarkNameList + ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString() + " clear!" + agv_no.ToString() + "  ";
                    continue;
                }
            }
            return count;
        }

        /// <summary>
        /// Another wrapper under the shared lock. For equal input it returns what BlockCross would.
        /// </summary>
        public static int BlockCross2(int AssemblyLineID, int LandMarkID, int agv_no, DataSet ds_CrossInfo)
        {
            lock (obj_blockcross)
            {
                return blockcross2(AssemblyLineID, LandMarkID, agv_no, ds_CrossInfo);
            }
        }

        /// <summary>
        /// Same algorithm as blockcross. Check that the 当前 and 参考 columns exist in table 0, since a
        /// missing column throws ArgumentException from the row indexer.
        /// </summary>
        private static int blockcross2(int AssemblyLineID, int LandMarkID, int agv_no, DataSet ds_CrossInfo)
        {
            string LandMarkNameList = "";
            int count = 0;
            string reason = "1";
            int ii;
            if (LandMarkID == 0)//说明出发站是0 则把所有的复位处理掉
            {
                for (ii = 0; ii < ds_CrossInfo.Tables[0].Rows.Count; ii++)
                {
                    if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"].ToString()) == agv_no)
                    {
                        ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"] = 0;
                        LandMarkNameList = LandMarkNameList + ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString();
                    }
                }
                return 2;
            }

            foreach (DataRow item in ds_CrossInfo.Tables[0].Rows)
            {
                if (item["当前产线编号"].ToString() == AssemblyLineID.ToString() &&
                    item["当前地标编号"].ToString() == LandMarkID.ToString() &&
                    Convert.ToInt16(item["AGV编号"].ToString()) > 0 &&
                    Convert.ToInt16(item["AGV编号"].ToString()) != agv_no)
                {
                    count = 0 - Convert.ToInt16(item["AGV编号"].ToString());
                    reason = item["复位模式"].ToString();
                    break;
                }
                else if (item["当前产线编号"].ToString() == AssemblyLineID.ToString() &&
                    item["当前地标编号"].ToString() == LandMarkID.ToString() &&
                    (Convert.ToInt16(item["AGV编号"].ToString()) == 0 || Convert.ToInt16(item["AGV编号"].ToString()) == agv_no))
                {
                    count = count + 1;
                    reason = item["复位模式"].ToString();
                }
                else if (item["当前产线编号"].ToString() == AssemblyLineID.ToString() &&
                item["当前地标编号"].ToString() == LandMarkID.ToString())
                {
                    reason = item["复位模式"].ToString();
                }
            }
            if (count > 1)//资源标志不承让
            {
                count = 1;
            }
            // Rows at the requested reference are claimed only when count is 1. When count is 0
            // nothing is claimed, but the requester's other rows are still freed.
            for (ii = 0; ii < ds_CrossInfo.Tables[0].Rows.Count; ii++)
            {
                if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString()) == AssemblyLineID &&
                    Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString()) == LandMarkID)
                {
                    if (count == 1)
                    {
                        ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"] = agv_no;
                        LandMarkNameList = LandMarkNameList + ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString() + " used!" + agv_no.ToString() + "  ";

                        continue;
                    }
                }
                else if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"].ToString()) == agv_no &&
                    (reason == "0" || count == 1 || count == 0))
                {
                    ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"] = 0;
                    LandMarkNameList = LandMarkNameList + ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString() + " clear!" + agv_no.ToString() + "  ";
                    continue;
                }
            }
            return count;
        }

        /// <summary>
        /// Fourth wrapper under the same lock object, with the same behaviour and return codes as
        /// BlockCross.
        /// </summary>
        public static int BlockCross3(int AssemblyLineID, int LandMarkID, int agv_no, DataSet ds_CrossInfo)
        {
            lock (obj_blockcross)
            {
                return blockcross3(AssemblyLineID, LandMarkID, agv_no, ds_CrossInfo);
            }
        }

        /// <summary>
        /// Same claim-or-wait rule as blockcross. Any exception leaves the rows already edited in
        /// their changed state, because nothing is rolled back.
        /// </summary>
        private static int blockcross3(int AssemblyLineID, int LandMarkID, int agv_no, DataSet ds_CrossInfo)
        {
            string LandMarkNameList = "";
            int count = 0;
            string reason = "1";
            int ii;
            if (LandMarkID == 0)//说明出发站是0 则把所有的复位处理掉
            {
                for (ii = 0; ii < ds_CrossInfo.Tables[0].Rows.Count; ii++)
                {
                    if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"].ToString()) == agv_no)
                    {
                        ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"] = 0;
                        LandMarkNameList = LandMarkNameList + ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString();
                    }
                }
                return 2;
            }

            foreach (DataRow item in ds_CrossInfo.Tables[0].Rows)
            {
                if (item["当前产线编号"].ToString() == AssemblyLineID.ToString() &&
                    item["当前地标编号"].ToString() == LandMarkID.ToString() &&
                    Convert.ToInt16(item["AGV编号"].ToString()) > 0 &&
                    Convert.ToInt16(item["AGV编号"].ToString()) != agv_no)
                {
                    // The first foreign holder found in row order decides the result. Later rows,
                    // which might name another AGV, are not examined.
                    count = 0 - Convert.ToInt16(item["AGV编号"].ToString());
                    reason = item["复位模式"].ToString();
                    break;
                }
                else if (item["当前产线编号"].ToString() == AssemblyLineID.ToString() &&
                    item["当前地标编号"].ToString() == LandMarkID.ToString() &&
                    (Convert.ToInt16(item["AGV编号"].ToString()) == 0 || Convert.ToInt16(item["AGV编号"].ToString()) == agv_no))
                {
                    count = count + 1;
                    reason = item["复位模式"].ToString();
                }
                else if (item["当前产线编号"].ToString() == AssemblyLineID.ToString() &&
                item["当前地标编号"].ToString() == LandMarkID.ToString())
                {
                    reason = item["复位模式"].ToString();
                }
            }
            if (count > 1)//资源标志不承让
            {
                count = 1;
            }
            for (ii = 0; ii < ds_CrossInfo.Tables[0].Rows.Count; ii++)
            {
                if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString()) == AssemblyLineID &&
                    Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString()) == LandMarkID)
                {
                    if (count == 1)
                    {
                        ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"] = agv_no;
                        LandMarkNameList = LandMarkNameList + ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString() + " used!" + agv_no.ToString() + "  ";

                        continue;
                    }
                }
                else if (Convert.ToInt16(ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"].ToString()) == agv_no &&
                    (reason == "0" || count == 1 || count == 0))
                {
                    ds_CrossInfo.Tables[0].Rows[ii]["AGV编号"] = 0;
                    LandMarkNameList = LandMarkNameList + ds_CrossInfo.Tables[0].Rows[ii]["参考产线编号"].ToString() + "-" + ds_CrossInfo.Tables[0].Rows[ii]["参考地标编号"].ToString() + " clear!" + agv_no.ToString() + "  ";
                    continue;
                }
            }
            // Returns 1, 0 or a negative AGV number. The value 2 comes only from the landmark-0
            // release above.
            return count;
        }
    }
}
