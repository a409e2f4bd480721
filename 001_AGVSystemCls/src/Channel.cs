/*
 * Plain data record for one channel: material code, goods status, quantity, two box numbers, task,
 * robot and MES task numbers, plus status bytes; every field is public and starts at 0 or "".
 */
namespace AGVSystem.Cls
{
    public class Channel
    {
        public string Material_ID = "";          // 物料编号
        public byte Goods_Satus = 0;//1=外形，2=一面反，3=两面反，4=管伸不到位
        public int Goods_Qty = 0;                //物料数量
        public int Box_ID1 = 0;                  //料箱1号
        public int Box_ID2 = 0;                  //料箱2号
        public int Channel_Task_ID = 0;          //通道任务编号
        public int Machine_ID = 0;               //机器人编号
        public byte Do_Status = 0;
        public byte Do_Up_Status = 0;
        public byte Do_Down_Status = 0;
        public byte Do_HgQty_Status = 0;
        public byte Do_Bxg_Status = 0;
        public long Mes_Task_ID = 0;
    }
}
