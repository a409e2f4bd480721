/*
 * Loads crossing data from an XML file and runs Crossing.Path_Reset for one AGV position. It logs
 * and prints the result, prints each crossing row, then overwrites the same file with the data set
 * as it stands after the call.
 */
using System;
using System.Data;

namespace Examples
{
    /// <summary>
    /// 004：crossing DATAFILE AGV LINE LANDMARK [PATH_ID]，文件中第一张表为路口表，第二张为复位关系表；结果写回文件
    /// </summary>
    public static class CrossingExample
    {
        public static int Run(string[] args)
        {
            DataSet ds_CrossInfo = new DataSet();
            ds_CrossInfo.ReadXml(args[0]);
            // 文件中读到的行作为已接受的数据，Path_Reset 只读已接受的复位关系行
            ds_CrossInfo.AcceptChanges();
            DataSet ds_Reset_Relation = new DataSet();
            // The second table is copied because a DataTable that already belongs to ds_CrossInfo
            // cannot be added to another DataSet.
            ds_Reset_Relation.Tables.Add(ds_CrossInfo.Tables[1].Copy());
            int agv = int.Parse(args[1]);
            int line = int.Parse(args[2]);
            int landmark = int.Parse(args[3]);
            // PATH_ID is optional and defaults to 0.
            int path = args.Length > 4 ? int.Parse(args[4]) : 0;
            int ret = Crossing.Crossing.Path_Reset(line, landmark, agv, ds_CrossInfo, ds_Reset_Relation, path);
            Crossing.LogFile.SaveLog(string.Format("AGV{0} 产线{1} 地标{2} 路径{3} 结果{4}", agv, line, landmark, path, ret));
            Console.WriteLine("result: " + ret);
            foreach (DataRow row in ds_CrossInfo.Tables[0].Rows)
            {
                Console.WriteLine(row["当前产线编号"] + "-" + row["当前地标编号"] + " 参考 " + row["参考产线编号"] + "-" + row["参考地标编号"] + " AGV编号 " + row["AGV编号"]);
            }
            ds_CrossInfo.WriteXml(args[0]);
            return 0;
        }
    }
}
