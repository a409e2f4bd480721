/*
 * Holds the fixed PLC read/write lengths and register addresses as constants of the nested Op_Info
 * enum.
 */
namespace AGVSystem.Cls
{
   public  class Cls_Plc_Info
    { 
      

       /**
     * plc信息
     */
       public enum Op_Info
       {
           length_read = 11,//读取长度
           length_write = 1,//写入长度
           addr_read=600,
           addr_write_go = 500,//运动指令用500~509 int，上面板下车运动结合使用，中间只回复收到，扫到码后方可执行
           addr_mb=504,//写满标志位
       }
    }
}
