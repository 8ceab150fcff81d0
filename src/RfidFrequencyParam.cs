/*
 * Plain data holder for a mode byte and eight frequency bytes.
 */
namespace RfidSdk
{
    public class RfidFrequencyParam
    {
        public byte constant_freq;              // 0为连续， 1为多频点  
        public byte[] freValue = new byte[8];   // 频点值
    }
}
