/*
 * Maps an environment sensor error code to a single AlarmCodeType level, one fixed level per known
 * code.
 */
using DriverLibrary;

namespace DriverManager.TordaVia_Belbetor
{
    public partial class BelbetorTips : TipsBase
    {

        /// <summary>
        /// 环境传感器检测报警级別
        /// </summary>
        /// <param name="ResistorError">环境传感器数值异常码</param>
        /// <returns>报警级別</returns>
        private AlarmCodeType HuanJingChuanGanQi(int ResistorError)
        {
            // Every switch branch, default included, overwrites this initial value.
            AlarmCodeType status = AlarmCodeType.正常;

            switch (ResistorError)
            {
                // Zero means no fault; for example, 0 returns 正常 while 23 returns 警告.
                case 0:
                    status = AlarmCodeType.正常;
                    break;
                case 23://温度传感器异常
                    status = AlarmCodeType.警告;
                    break;
                case 24://湿度传感器异常
                    status = AlarmCodeType.湿度异常;
                    break;
                case 25:
                    status = AlarmCodeType.报警;
                    break;
                case 26:
                    status = AlarmCodeType.紧急停机;
                    break;
                // Any other value, including negatives, yields 未知, so an unlisted code never reads
                // as 正常.
                default:
                    status = AlarmCodeType.未知;
                    break;
            }

            return status;
        }

    }
}
