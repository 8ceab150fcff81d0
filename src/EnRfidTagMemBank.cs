namespace RfidSdk
{
    /// <summary>
    /// The tag's memory banks, cast to the bank byte of a frame.
    /// </summary>
    public enum EnRfidTagMemBank
    {
        RFID_TAG_MEMBANK_RESERVED = 0,  // 保留区
        RFID_TAG_MEMBANK_EPC = 1,       // EPC区
        RFID_TAG_MEMBANK_TID = 2,       // TID区
        RFID_TAG_MEMBANK_USER = 3,      // 用户区
    }
}
