using System;


namespace RfidSdk
{
    /// <summary>
    /// Plain public fields with no validation, so the ranges noted beside each field are not
    /// enforced here.
    /// </summary>
    public class RfidParameter
    {
        public byte deviceId;           // 读写器地址
        public byte workMode;           // 工作方式        ; 1为应答；2为主动
        public byte power;              // 功率范围0dBm~26dBm; 仅主动有效
        public byte communicateType;    // 双向通讯方式    ; 0为韦根；1为脉冲
        public byte pulseWidth;         // 宽度范围20~255微秒
        public byte pulsePriod;         // 间隔范围200~5000微秒
        public byte delayTime;
        public byte wiegandType;        // 韦根格式        ; 1为韦根26位；2为韦根34位
        /// <summary>
        /// Counted in 100 ms steps, so 10 gives one second.
        /// </summary>
        public byte intervalTime;       // 防盗范围0~255 * 100毫秒
        public byte wiegandPos;         // 天线号处于韦根的第几位，仅韦根34时有效
        public byte wiegandOutputInterval;
        public byte beep;               // 蜂鸣器开关
        /// <summary>
        /// Counted in 2-byte words, so 6 means a 12-byte EPC.
        /// </summary>
        public byte epcSize;            // EPC长度         ; 仅应答有效，范围1~12 * 2个字节
        public byte isEncrypt;          // 是否密码加密    ; 仅应答有效，0为不加密，1为加密
        /// <summary>
        /// The only 16-bit field here; the others are single bytes.
        /// </summary>
        public UInt16 usPassword;        // 加密密码         ; 仅应答有效
        public byte enableFilter;       // 是否区域滤波    ; 仅应答有效
        public byte filterTime;         // 前后过滤时间
        public byte readMembank;        // 需要读取的bank
        public byte baudRate;           // 串口波特率枚举
    }
}
