/*
 * Builds checksummed command frames for an RFID reader module, sends them over a transport
 * supplied by derived classes through the abstract methods, and runs a background thread that
 * polls for tags while inventory is on. Most commands follow the same steps: build the frame in a
 * local array, take mModuleMutex for up to one second, clear the receive side, send, then wait up
 * to one second for the reply carrying the same command code. Both mutexes start null and nothing
 * here creates them; while mModuleMutex is null, most commands return their failure value. Tag
 * bytes held in dealBuffer, counted by mBuffPos and iCard, are handed out and reset by
 * GetLocalTags under mTagBufferMutex.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace RfidSdk
{
    public abstract class RfidReaderBase
    {
        #region Enum and Struct
        /// <summary>
        /// Reply frames from the module are expected to start with this byte. Only the reset,
        /// encrypt and baud-rate handlers actually compare index 0 with it. Outgoing frames start
        /// with RFID_COMMAND_HEADER instead.
        /// </summary>
        protected const byte RFID_RESPONSE_HEADER = 0xE4;
        protected const byte RFID_RESPONSE_NOTIFY = 0xE0;

        /// <summary>
        /// Besides its name, this value is used as the timeout in milliseconds that GetLocalTags
        /// waits for mTagBufferMutex.
        /// </summary>
        protected const int RFID_MAX_TAG_NUMBER = 200;
        protected const int RFID_SERIAL_PORT_TIMEOUT = 20;

        /// <summary>
        /// Command codes, each written at index 2 of an outgoing frame. The same value is passed to
        /// RfidReceivedData as dstOrder, and several handlers check that the reply echoes it at
        /// index 2.
        /// </summary>
        protected enum EnCommand : int
        {
            #region 主机到模块命令帧
            RFID_COMMAND_SET_SINGLE_PARAM = 0x60, //设置RFID模块单参数
            RFID_COMMAND_QUERY_SINGLE_PARAM = 0x61, //查询RFID模块单参数
            RFID_COMMAND_SET_MUTI_PARAM = 0x62, //设置RFID模块多参数
            RFID_COMMAND_QUERY_MUTI_PARAM = 0x63, //查询RFID模块多参数
            RFID_COMMAND_BAUD_RATE = 0x64, //设置波特率,模块重新上电后生效
            RFID_COMMAND_RESET_DEVICE = 0x65, //RFID模块复位
            RFID_COMMAND_QUERY_VERSION = 0x6A, //查询软件版本
            RFID_COMMAND_STOP_INVETORY = 0xFE, //停止查询
            RFID_COMMAND_READ_TAG_BLOCK = 0x80,   //读取电子标签指定块
            RFID_COMMAND_WRITE_TAG_BLOCK = 0x81,   //写入电子标签指定块
            RFID_COMMAND_IDENTIFY_TAG = 0x82,   //识别单张标签
            RFID_COMMAND_ENCRYPT_TAG = 0x83,   //保护操作
            RFID_COMMAND_KILL_TAG = 0x86,   //灭活标签
            RFID_COMMAND_LOCK_TAG = 0x87,   //锁定标签
            RFID_COMMAND_INIT_TAG = 0x99,   //通信错误恢复
            RFID_COMMAND_WRITE_8BYTES_NOLOCK = 0x9C, //写入标签EPC8字节值
            RFID_COMMAND_WRITE_8BYTES_LOCK = 0x9F, //写入标签EPC8字节值并锁定EPC BANK

            RFID_COMMAND_TEST_EPC = 0xA1,   //测试时供读写器使用的EPC数据块

            RFID_COMMAND_REFRESH_TAG_BUFFER = 0xFC, //刷新时标缓冲
            #endregion
        }

        //模块到主机命令
        protected const byte RFID_COMMAND_HEADER = 0xA0;

        /// <summary>
        /// Number of EPC/UID bytes copied out by RfidIdentifySingleTag and TestWriteTag.
        /// RfidWriteEpc8Bytes sends this size minus 4, which is 8 bytes.
        /// </summary>
        protected const byte RFID_EPC_UNION_SIZE = 12;
        /// <summary>
        /// Capacity of dealBuffer, and so the most bytes GetLocalTags can copy to the caller in one
        /// call.
        /// </summary>
        protected const int MAX_TAG_BUFF_SIZE = 2046;

        #endregion


        /// <summary>
        /// Accumulates tag bytes between calls to GetLocalTags. It is read and cleared only while
        /// mTagBufferMutex is held.
        /// </summary>
        protected byte[] dealBuffer = new byte[MAX_TAG_BUFF_SIZE];
        protected byte[] mReceiveBuffer = new byte[2024];
        /// <summary>
        /// Count of valid bytes in dealBuffer. GetLocalTags copies exactly this many bytes and then
        /// resets it to zero.
        /// </summary>
        protected int mBuffPos = 0;

        /// <summary>
        /// Loop condition of the receive thread. Setting it true, from EndReceiveThread or the
        /// finalizer, lets the loop exit at its next check.
        /// </summary>
        protected bool isEndThread;
        /// <summary>
        /// Gates the receive thread: ReceiveTag is called only while this is true.
        /// RfidStartInventory sets it and a successful RfidStopInventory clears it. It is volatile
        /// so the polling thread sees changes made on other threads.
        /// </summary>
        protected volatile bool start_inventory;
        /// <summary>
        /// Number of tags represented in dealBuffer. GetLocalTags copies out only when this is
        /// nonzero, then resets it to zero.
        /// </summary>
        protected int iCard = 0;

        /// <summary>
        /// Serialises one request/reply exchange with the module. Several methods take it and then
        /// call helpers that take it again. This works because a .NET Mutex may be re-acquired by
        /// the thread that owns it, and each WaitOne is paired with one ReleaseMutex.
        /// </summary>
        protected Mutex mModuleMutex = null;
        /// <summary>
        /// Guards dealBuffer, mBuffPos and iCard. GetLocalTags dereferences it without a null
        /// check.
        /// </summary>
        protected Mutex mTagBufferMutex = null;

        private Thread readThread;

        /// <summary>
        /// Starts the polling thread as soon as the object exists. Because start_inventory starts
        /// false, the thread does not call ReceiveTag until RfidStartInventory sets it.
        /// </summary>
        public RfidReaderBase()
        {
            isEndThread = false;
            readThread = new Thread(new ThreadStart(ReceiveTagsThread));
            // A background thread does not keep the process alive, so the loop ends either with
            // the process or when isEndThread is set.
            readThread.IsBackground = true;
            readThread.Start();
        }

        /// <summary>
        /// Signals the polling loop to stop and closes whichever mutexes were assigned, nulling
        /// them so they are not closed twice.
        /// </summary>
        ~RfidReaderBase()
        {
            isEndThread = true;
            if (mModuleMutex != null)
            {
                mModuleMutex.Close();
                mModuleMutex = null;
            }
            if (mTagBufferMutex != null)
            {
                mTagBufferMutex.Close();
                mTagBufferMutex = null;
            }
        }

        /// <summary>
        /// Only sets the flag. The thread leaves its loop at the next check, and this method does
        /// not wait for it to finish.
        /// </summary>
        public void EndReceiveThread()
        {
            isEndThread = true;
        }

        public abstract void DisConnectDevice();
        /// <summary>
        /// Transport hooks. SendCmdData must send the first length bytes and report success.
        /// RfidReceivedData must return the reply for the given command code, or null, within the
        /// timeout. RfidClearRecvBuf runs before most sends so that a stale reply is not taken for
        /// the new one.
        /// </summary>
        protected abstract bool SendCmdData(byte[] bytes, int length);
        protected abstract void RfidClearRecvBuf();
        protected abstract byte[] RfidReceivedData(byte dstOrder, int timeout);
        protected abstract void ReceiveTag();

        /// <summary>
        /// Reports whether the array holds a whole frame starting at beginIndex. The frame must
        /// have at least header, length and command bytes, and the full frame size is the length
        /// byte plus 2.
        /// </summary>
        private bool CheckReceiveLength(byte[] bytes, int beginIndex)
        {
            bool bRight = false;
            if (bytes != null && bytes.Length >= beginIndex + 3)
            {
                // The length byte counts the bytes after itself, so adding the header and length
                // bytes gives the total. For example, a length of 3 means 5 bytes in all.
                int length = bytes[beginIndex + 1] + 2;
                // When the byte at absolute index 2 is 0x80, the read-block code, one byte less is
                // required.
                if (bytes[2] == 0x80)
                {
                    length--;
                }
                if (bytes.Length - beginIndex >= length)
                {
                    bRight = true;
                }
            }
            return bRight;
        }


        #region Reader Base

        /// <summary>
        /// Returns two bytes, taken from reply indices 3 and 4, when the reply's length byte is at
        /// least 3. It returns null on a mutex timeout, a send failure, a short or missing reply,
        /// or any exception.
        /// </summary>
        public byte[] GetSoftWareVersion()
        {
            //        [方向]  [长度][命令码]	       
            //主->模块  [A0]   [00]	 [6A]	
            //模块->主  [0C]   [09]   [6A]  [主版本]    [次版本]      ... [校验和]
            byte i = 0;
            byte[] re = null;
            byte[] recvBuf = null;
            byte[] bytes = new byte[4];
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_QUERY_VERSION;
            // The length is computed rather than fixed. i is now the checksum's index, so i - 1
            // counts the command and checksum bytes after the length byte, giving 2 here.
            bytes[1] = (byte)(i - 1);
            // The frame bytes A0 02 6A sum to 0x10C, which is 0x0C as a byte. Its two's complement
            // is 0xF4, so the whole frame sums to zero modulo 256.
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;

            // Waits at most one second for exclusive use of the module. On timeout nothing is sent
            // and null is returned.
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                // Drops any pending input before sending, so that an earlier reply is not read as
                // this one.
                RfidClearRecvBuf();
                try
                {
                    if (SendCmdData(bytes, i))
                    {
                        recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_QUERY_VERSION, 1000);
                        // The check only tests the length byte; indices 3 and 4 are then read
                        // directly.
                        if (recvBuf != null && recvBuf[1] >= 3)
                        {
                            re = new byte[2];
                            re[0] = recvBuf[3];
                            re[1] = recvBuf[4];
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }

            return re;
        }

        /// <summary>
        /// Returns the byte that makes the first length bytes plus itself sum to zero modulo 256.
        /// The sum wraps as a byte, and an index past the array end stops the summing early without
        /// an error.
        /// </summary>
        protected static byte RfidCaculateCheckSum(byte[] bytes, int length)
        {
            int Index = 0;
            byte sum = 0;
            try
            {
                for (Index = 0; Index < length; Index++)
                {
                    sum += bytes[Index];
                }
            }
            catch (IndexOutOfRangeException)
            {
            }
            // Two's-complement negation. For example, a sum of 0x0C becomes 0xF3 + 1 = 0xF4.
            sum = (byte)((~sum) + 1);
            return sum;
        }

        /// <summary>
        /// Same checksum as above but over length bytes starting at begin, for a frame that does
        /// not start at index 0.
        /// </summary>
        protected static byte RfidCaculateCheckSum(byte[] bytes, int begin, int length)
        {
            int Index = 0;
            byte sum = 0;
            try
            {
                for (Index = 0; Index < length; Index++)
                {
                    sum += bytes[begin + Index];
                }
            }
            catch (IndexOutOfRangeException)
            {
            }
            sum = (byte)((~sum) + 1);
            return sum;
        }

        /// <summary>
        /// Asks the module to identify one tag and returns RFID_EPC_UNION_SIZE bytes from the
        /// reply. It returns null on timeout, send failure, a reply of five bytes or fewer, or an
        /// exception raised before the array is created.
        /// </summary>
        public byte[] RfidIdentifySingleTag()
        {
            //[方向]  [长度][命令码][trype]              
            //主->模块  [A0] [03]	   [82]     [4]    [Check]	//iypt 0-tag   4-tagPlus
            //模块->主  [A0]   [Len]   [82]   [状态]  	[UL] [EPC/UID] [PC…] [Check]
            byte[] bytes = new byte[32];
            byte[] serial = null;
            byte i = 0;
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;    //length
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_IDENTIFY_TAG;
            // Tag-type byte. The protocol comment above lists 0 for tag and 4 for tagPlus.
            bytes[i++] = 0x04;

            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();
                    if (SendCmdData(bytes, i) == true)
                    {
                        int j = 0;
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_IDENTIFY_TAG, 1000);
                        // Only more than five bytes are required here. The copy below then reads
                        // indices 4 to 15, just past the header, length, command and status bytes.
                        if (recvBuf != null && recvBuf.Length > 5)
                        {
                            serial = new byte[RFID_EPC_UNION_SIZE];

                            for (j = 0; j < RFID_EPC_UNION_SIZE; j++)
                            {
                                serial[j] = recvBuf[4 + j];
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }
            return serial;
        }

        /// <summary>
        /// Reads length words from memBank starting at word address. On success it returns length *
        /// 2 bytes; otherwise it returns null.
        /// </summary>
        public byte[] RfidReadTagBlock(EnRfidTagMemBank memBank, byte address, byte length)
        {
            byte[] bytes = new byte[32];
            byte[] blockData = null;
            byte i = 0;
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;//length
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_READ_TAG_BLOCK;
            // Same fixed type byte 0x04 as the identify command. The reply must echo it at index
            // 3.
            bytes[i++] = 0x04;
            bytes[i++] = (byte)memBank;
            bytes[i++] = address;
            bytes[i++] = length;

            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;

            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();

                    if (SendCmdData(bytes, i))
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_READ_TAG_BLOCK, 1000);
                        int index = 0;
                        // Expected length byte: command, type, bank, address and count (5 bytes),
                        // plus 2 bytes per word, plus the checksum. For length 2 that is 4 + 6 =
                        // 10. The byte cast wraps once length exceeds 124.
                        byte dataLen = (byte)(length * 2 + 6);
                        // Besides the length, the reply must echo the type, bank, address and word
                        // count, so a reply for a different request is rejected.
                        if (recvBuf != null && recvBuf[1] == dataLen && recvBuf[3] == 0x04 && recvBuf[4] == (byte)memBank && recvBuf[5] == address && recvBuf[6] == length)
                        {
                            blockData = new byte[length * 2];
                            for (index = 0; index < length * 2; index++)
                            {
                                blockData[index] = recvBuf[7 + index];
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }

            return blockData;
        }

        /// <summary>
        /// Writes length words from bytes to membank at word address. It returns true only when the
        /// reply's status byte at index 3 is zero.
        /// </summary>
        public bool RfidWriteMutiWords(EnRfidTagMemBank membank, byte address, byte length, byte[] bytes)
        {
            // At least two data bytes per word must be supplied; otherwise nothing is sent.
            if (bytes == null || bytes.Length < (length * 2))
            {
                return false;
            }

            bool status = false;
            int i = 0;
            // Eight fixed bytes, then 2 * length data bytes, then the checksum must fit in 128
            // bytes, so length can be at most 59.
            byte[] temps = new byte[128];
            byte begin = 0;
            temps[begin++] = RFID_COMMAND_HEADER;
            temps[begin++] = 0;    //length
            temps[begin++] = (byte)EnCommand.RFID_COMMAND_WRITE_TAG_BLOCK;
            temps[begin++] = 0x04;
            // Mode flag: 0x00 for a single-word write, 0x01 for any other count.
            if (length == 1)
            {
                temps[begin++] = 0x00;
            }
            else
            {
                temps[begin++] = 0x01;
            }
            temps[begin++] = (byte)membank;
            temps[begin++] = address;
            temps[begin++] = length;
            for (i = 0; i < length * 2; i++)
            {
                temps[begin++] = bytes[i];
            }

            // For length 3 the data ends at index 13, so the checksum goes at index 14 and the
            // length byte is 13.
            temps[1] = (byte)(begin - 1);
            temps[begin] = RfidCaculateCheckSum(temps, begin);
            begin++;

            // With the check at the top, this only refuses when fewer than two data bytes exist.
            if (bytes == null || bytes.Length < 2)
            {
                return false;
            }
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();
                    if (SendCmdData(temps, begin))
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_WRITE_TAG_BLOCK, 1000);
                        // Only the status byte is tested; the reply's length and echo bytes are
                        // not compared.
                        if (recvBuf != null && recvBuf[3] == 0)
                        {
                            status = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }

            return status;
        }

        /// <summary>
        /// Sends the software reset. It returns true only for a reply that starts with
        /// RFID_RESPONSE_HEADER and has length 3, the reset code and status 0. Any exception while
        /// reading the reply is caught and leaves false.
        /// </summary>
        public bool RfidResetReader()
        {
            bool bStatus = false;
            //软件重启
            //        [方向]  [长度][命令码]	       
            //主->模块  [A0]   [00]	 [65]	
            //模块->主  [A0]   [Len]   [65]  [状态]	…	[校验和]
            byte[] bytes = new byte[32];
            byte i = 0;
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;    //length
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_RESET_DEVICE;
            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                RfidClearRecvBuf();
                try
                {
                    if (SendCmdData(bytes, i))
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_RESET_DEVICE, 1000);
                        // The header compared here is RFID_RESPONSE_HEADER (0xE4), not the 0xA0
                        // shown in the protocol comment above.
                        if (recvBuf[0] == RFID_RESPONSE_HEADER && recvBuf[1] == 3 && recvBuf[2] == (byte)EnCommand.RFID_COMMAND_RESET_DEVICE && recvBuf[3] == 0x00)
                        {
                            bStatus = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
				finally
				{
					mModuleMutex.ReleaseMutex();
				}
            }
            return bStatus;
        }

        /// <summary>
        /// Sends the protection command, which carries no parameters. Success needs the response
        /// header and a zero status byte. Exceptions, including indexing a missing reply, leave
        /// false.
        /// </summary>
        public bool RfidEncryptTag()
        {
            bool bStatus = false;
            byte[] bytes = new byte[32];
            byte i = 0;
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;    //length
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_ENCRYPT_TAG;
            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                RfidClearRecvBuf();
                try
                {
                    if (SendCmdData(bytes, i))
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_ENCRYPT_TAG, 1000);
                        if (recvBuf[0] == RFID_RESPONSE_HEADER && recvBuf[3] == 0x00)
                        {
                            bStatus = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
				finally
				{
					mModuleMutex.ReleaseMutex();
				}
            }
            return bStatus;
        }

        /// <summary>
        /// Only sends the refresh command. It neither clears nor reads the receive side, so true
        /// means the frame was sent, not that the module acted on it.
        /// </summary>
        public bool AfreshIdentifyTag()
        {
            //此指令开始重新一次识别操作,该指令没有返回值,需要反复查询来获战标签信息
            //        [方向]  [长度][命令码]	       
            //主->模块  [A0]   [00]	 [FC]	
            //模块->主  [A0]   [Len]   [FC]  [状态]	…	[校验和]
            bool bStatus = false;
            byte[] bytes = new byte[32];
            byte i = 0;
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;    //length
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_REFRESH_TAG_BUFFER;
            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    if (SendCmdData(bytes, i))
                    {
                        bStatus = true;
                    }
                }
                catch (Exception)
                {
                }
				finally
				{
					mModuleMutex.ReleaseMutex();
				}
            }
            return bStatus;
        }

        /// <summary>
        /// Sends the stop command. On a matching reply it clears start_inventory, so the polling
        /// thread stops calling ReceiveTag.
        /// </summary>
        public bool RfidStopInventory()
        {
            //停止盘库
            //        [方向]  [长度][命令码]	           
            //主->模块  [A0]   [00]	 [FE]	
            //模块->主  [A0]   [Len]   [FE]  [状态] …	[校验和]
            byte i = 0;
            bool bStatus = false;
            byte[] bytes = new byte[32];
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;    //length
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_STOP_INVETORY;
            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();
                    if (SendCmdData(bytes, i))
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_STOP_INVETORY, 1000);
                        // Requires length 3, the stop code, status 0 and a fixed fifth byte of
                        // 0x1B. Any other reply leaves inventory flagged as running.
                        if (recvBuf != null && recvBuf[1] == 0x03 && recvBuf[2] == (byte)EnCommand.RFID_COMMAND_STOP_INVETORY && recvBuf[3] == 0x00 && recvBuf[4] == 0x1B)
                        {
                            bStatus = true;
                            start_inventory = false;
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }
            return bStatus;
        }

        /// <summary>
        /// Starts polling based on the module's work mode. It returns -2 when the mode cannot be
        /// read, 1 when the mode byte is 1 (nothing is started), 2 after resetting and starting
        /// polling for any other mode, and 0 on a mutex timeout or an exception.
        /// </summary>
        public int RfidStartInventory()
        {
            //开始轮询
            //知道工作方式，然后在执行Query
            int iStatus = 0;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    // Parameter 0x00/0x70 is the same address whose first byte RfidQueryDevParams
                    // reads as workMode. The helper takes mModuleMutex again, which is allowed
                    // because this thread already owns it.
                    byte[] work_mode = RfidQuerySingleParam(0x00, 0x70);
                    if (work_mode == null)
                    {
                        iStatus = -2;
                    }
                    else if (work_mode[0] != 1)
                    {
                        // The reset's result is not checked; polling is flagged on regardless.
                        RfidResetReader();
                        start_inventory = true;
                        iStatus = 2;
                    }
                    else
                    {
                        iStatus = 1;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }
            return iStatus;
        }

        /// <summary>
        /// Hands the tags gathered so far to the caller, then empties the buffer, so each batch is
        /// returned once. When no tags are held, or the mutex is not obtained within 200 ms, the
        /// three outputs keep the values the caller passed in.
        /// </summary>
        public void GetLocalTags(ref byte[] tag_buf, ref int tag_num, ref int sizeof_buf)
        {
            if (mTagBufferMutex.WaitOne(RFID_MAX_TAG_NUMBER, false))
            {
                if (iCard != 0)
                {
                    int i = 0;
                    // tag_buf must already hold at least mBuffPos bytes; up to MAX_TAG_BUFF_SIZE
                    // may be copied.
                    for (i = 0; i < mBuffPos; i++)
                    {
                        tag_buf[i] = dealBuffer[i];
                    }
                    sizeof_buf = mBuffPos;
                    tag_num = iCard;
                    // Resetting both counters while still holding the mutex keeps a writer that
                    // uses the same mutex from adding bytes between the copy and the reset.
                    iCard = 0;
                    mBuffPos = 0;
                }
                mTagBufferMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Polling loop. While start_inventory is true it calls ReceiveTag and then sleeps 50 ms.
        /// While it is false the loop re-checks the flags with no pause.
        /// </summary>
        private void ReceiveTagsThread()
        {
            while (!isEndThread)
            {
                if (start_inventory)
                {
                    ReceiveTag();
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Writes the one-byte read mode to parameter 0x00/0x87 and returns whether the module
        /// acknowledged it.
        /// </summary>
        public bool SetTagReadMode(byte bReadMode)
        {
            return RfidSetSingleParam(0x00, 0x87, bReadMode);
        }

        /// <summary>
        /// Reads one parameter byte at MSB/LSB. On success it returns a one-element array;
        /// otherwise it returns null.
        /// </summary>
        private byte[] RfidQuerySingleParam(byte MSB, byte LSB)
        {
            //查询设备参数
            //        [方向]   [长度][命令码]	      [MSB]    [LSB]    	
            //主->模块 [A0]   [03]	  [61]  	0x00    [ParamNo]	…	[校验和]
            //模块->主 [A0]   [Len]   [61]   [状态]   0x00     [ParamNo]	 [value]   [校验和]
            byte i = 0;
            byte[] bytes = new byte[32];
            byte[] paramData = null;

            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_QUERY_SINGLE_PARAM;
            bytes[i++] = MSB;
            bytes[i++] = LSB;
            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();
                    if (SendCmdData(bytes, i))
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_QUERY_SINGLE_PARAM, 1000);
                        // The reply must be exactly 7 bytes: header, length 5, command, echoed MSB
                        // and LSB, value and checksum. Index 3 is compared with MSB, not with a
                        // status byte as the protocol comment shows.
                        if (recvBuf != null && recvBuf.Length == 7 && recvBuf[1] == 5 && recvBuf[2] == (byte)EnCommand.RFID_COMMAND_QUERY_SINGLE_PARAM && recvBuf[3] == MSB && recvBuf[4] == LSB)
                        {
                            paramData = new byte[1] { recvBuf[5] };
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }
            return paramData;
        }

        /// <summary>
        /// Reads bParameterLength consecutive parameter bytes at Msb/Lsb. This method has no catch
        /// block, so exceptions reach the caller after the mutex is released.
        /// </summary>
        private byte[] RfidQueryMutiParam(byte Msb, byte Lsb, byte bParameterLength)
        {
            //[方向]  [长度][命令码]	       [MSB]    [LSB]   [参数字节数]
            //主->模块  [A0]   [03]	 [63]	    0x00   ParamNo  ParamLen   [Check]
            //模块->主  [A0]   [Len]   [63]   [状态]   0x00   ParamNo    ParamLen [参数列]	  [Check]	 
            byte i = 0;
            byte[] bytes = new byte[32];
            byte[] paramData = null;
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_QUERY_MUTI_PARAM;
            // In this request the count comes before the address, unlike the single-parameter
            // query.
            bytes[i++] = bParameterLength;
            bytes[i++] = Msb;
            bytes[i++] = Lsb;
            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;

            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();
                    if (SendCmdData(bytes, i) == true)
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_QUERY_MUTI_PARAM, 1000);
                        // The reply must echo the count and both address bytes at indices 3 to 5
                        // before data is taken from index 6.
                        if (recvBuf != null && recvBuf[3] == bParameterLength && recvBuf[4] == Msb && recvBuf[5] == Lsb)
                        {
                            // The length byte counts command, count, two address bytes and
                            // checksum (5 bytes) plus the data. A 9-byte block therefore has
                            // length 14, giving 9 data bytes.
                            int datalen = recvBuf[1] - 5;
                            paramData = new byte[datalen];
                            for (int ii = 0; ii < datalen; ii++)
                            {
                                paramData[ii] = recvBuf[6 + ii];
                            }
                        }
                    }
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }

            }
            return paramData;
        }



        /// <summary>
        /// Writes one parameter byte and returns true only for an exact 5-byte reply with length 3,
        /// the set code and status 0. Exceptions are not caught here.
        /// </summary>
        private bool RfidSetSingleParam(byte Msb, byte Lsb, byte param_data)
        {
            //[方向]  [长度][命令码]	        [MSB]    [LSB]    [参数值]	
            //主->模块  [A0]   [04]	 [60]	      0x00   ParamNo  paramValue  [Check]
            //模块->主  [A0]   [Len]   [60]   [状态]  …	[校验和]

            //此处，msb和lsb统一为两个字节
            //传参时统一为0x00

            byte i = 0;
            bool bStatus = false;
            byte[] bytes = new byte[32];
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;    //length
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_SET_SINGLE_PARAM;
            bytes[i++] = Msb;
            bytes[i++] = Lsb;
            bytes[i++] = param_data;
            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();
                    if (SendCmdData(bytes, i))
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_SET_SINGLE_PARAM, 1000);
                        if (recvBuf != null && recvBuf.Length == 5 && recvBuf[1] == 3 && recvBuf[2] == (byte)EnCommand.RFID_COMMAND_SET_SINGLE_PARAM && recvBuf[3] == 0)
                        {
                            bStatus = true;
                        }
                    }
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }
            return bStatus;
        }

        /// <summary>
        /// Writes a block of parameter bytes at Msb/Lsb. It succeeds on a reply with length 3, the
        /// set code and status 0; exceptions propagate after the mutex is released.
        /// </summary>
        private bool RfidSetMutiParam(byte Msb, byte Lsb, byte[] bParameterData)
        {
            int index = 0;
            byte i = 0;
            bool bStatus = false;
            byte[] bytes = new byte[32];
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;    //length
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_SET_MUTI_PARAM;
            // The first byte after the command is the data count, matching the query's layout.
            bytes[i++] = (byte)bParameterData.Length;
            bytes[i++] = Msb;
            bytes[i++] = Lsb;

            // The frame is 32 bytes: six leading bytes, the data and the checksum. So at most 25
            // parameter bytes fit.
            for (index = 0; index < bParameterData.Length; index++)
            {
                bytes[i++] = bParameterData[index];
            }

            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;

            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();
                    if (SendCmdData(bytes, i))
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_SET_MUTI_PARAM, 1000);
                        if (recvBuf != null && recvBuf[1] == 3 && recvBuf[2] == (byte)EnCommand.RFID_COMMAND_SET_MUTI_PARAM && recvBuf[3] == 0)
                        {
                            bStatus = true;
                        }
                    }
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }
            return bStatus;
        }

        /// <summary>
        /// Gathers the device settings from three reads made while holding the module mutex: 9
        /// bytes at 0x64, 12 at 0x70 and one at 0x82. Any failed read returns null; the finally
        /// block still releases the mutex on those early returns.
        /// </summary>
        public RfidParameter RfidQueryDevParams()
        {
            bool bStatus = false;
            RfidParameter mRfidParam = null;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    byte[] recv_data = RfidQueryMutiParam(0, 0x64, 9);
                    if (recv_data == null)
                    {
                        return null;
                    }
                    mRfidParam = new RfidParameter();
                    mRfidParam.deviceId = recv_data[0];
                    mRfidParam.power = recv_data[1];
                    mRfidParam.beep = recv_data[2];
                    mRfidParam.epcSize = recv_data[3];
                    mRfidParam.isEncrypt = recv_data[4];
                    // The password is stored big-endian; bytes 0x12 then 0x34 give 0x1234.
                    mRfidParam.usPassword = (ushort)((recv_data[5] << 8) | recv_data[6]);
                    mRfidParam.filterTime = recv_data[7];
                    mRfidParam.readMembank = recv_data[8];
                    // From this 12-byte block, index 7 and indices 10 and 11 are not mapped to any
                    // field.
                    recv_data = RfidQueryMutiParam(0, 0x70, 12);
                    if (recv_data == null)
                    {
                        return null;
                    }
                    mRfidParam.workMode = recv_data[0];
                    mRfidParam.intervalTime = recv_data[1];
                    mRfidParam.communicateType = recv_data[2];
                    mRfidParam.wiegandType = recv_data[3];
                    mRfidParam.pulseWidth = recv_data[4];
                    mRfidParam.pulsePriod = recv_data[5];
                    mRfidParam.wiegandPos = recv_data[6];
                    mRfidParam.wiegandOutputInterval = recv_data[8];
                    mRfidParam.baudRate = recv_data[9];
                    // delayTime is stored as its own single parameter, so it is fetched
                    // separately.
                    recv_data = RfidQuerySingleParam(0x00, 0x82);
                    if (recv_data == null)
                    {
                        return null;
                    }
                    mRfidParam.delayTime = recv_data[0];
                    bStatus = true;
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }
            // Reached with bStatus false only when the mutex was not obtained; failed reads have
            // already returned.
            if (!bStatus)
            {
                return null;
            }
            return mRfidParam;
        }

        /// <summary>
        /// Writes the settings back as three writes in the same layout RfidQueryDevParams reads. It
        /// stops at the first failure, and blocks already written stay on the module.
        /// </summary>
        public bool RfidSetDevParams(RfidParameter parameter)
        {
            bool bStatus = false;
            byte[] temp = new byte[9];
            temp[0] = parameter.deviceId;
            temp[1] = parameter.power;
            temp[2] = parameter.beep;
            temp[3] = parameter.epcSize;
            temp[4] = parameter.isEncrypt;
            temp[5] = (byte)(parameter.usPassword >> 8);
            temp[6] = (byte)(parameter.usPassword & 0xFF);
            temp[7] = parameter.filterTime;
            temp[8] = parameter.readMembank;

            // Retries one-second waits until the module mutex is obtained. If mModuleMutex stays
            // null, this loop does not end.
            do
            {
            } while (mModuleMutex == null || !mModuleMutex.WaitOne(1000, false));
            try
            {
                bStatus = RfidSetMutiParam(0x00, 0x64, temp);
                if (!bStatus)
                {
                    return bStatus;
                }
                // Ten bytes are written to 0x70, while the query reads twelve from it.
                temp = new byte[10];
                temp[0] = parameter.workMode;
                temp[1] = parameter.intervalTime;
                temp[2] = parameter.communicateType;
                temp[3] = parameter.wiegandType;
                temp[4] = parameter.pulseWidth;
                temp[5] = parameter.pulsePriod;
                temp[6] = parameter.wiegandPos;
                // Position 7 has no matching field and is always written as zero.
                temp[7] = 0;
                temp[8] = parameter.wiegandOutputInterval;
                temp[9] = parameter.baudRate;
                bStatus = RfidSetMutiParam(0x00, 0x70, temp);
                if (!bStatus)
                {
                    return bStatus;
                }
                bStatus = RfidSetSingleParam(0x00, 0x82, parameter.delayTime);
            }
            finally
            {
                mModuleMutex.ReleaseMutex();
            }
            return bStatus;
        }

        /// <summary>
        /// Sets the module's baud rate by index. The command's enum entry notes that the new rate
        /// applies after the module is powered on again.
        /// </summary>
        public bool RfidSetBaudRate(byte baud_rate_index)
        {
            // Only indices 0 to 4 are sent; any larger index returns false without contacting the
            // module.
            if (baud_rate_index > 4)
                return false;
            bool bStatus = false;
            byte i = 0;
            byte[] bytes = new byte[32];
            //[方向]  [长度][命令码]	        [baud_rate]	
            //主->模块  [A0]   [03]	 [64]	    [baud_rate]  [Check]
            //模块->主  [A0]   [Len]   [64]   [状态]  …	[校验和]

            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;    //length
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_BAUD_RATE;
            bytes[i++] = baud_rate_index;
            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();
                    if (SendCmdData(bytes, i))
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_BAUD_RATE, 1000);
                        if (recvBuf == null)
                        {
                            return false;
                        }
                        // Success needs the response header, the baud-rate code echoed at index 2
                        // and a zero status byte.
                        if (recvBuf[0] == RFID_RESPONSE_HEADER && recvBuf[2] == (byte)EnCommand.RFID_COMMAND_BAUD_RATE && recvBuf[3] == 0x00)
                        {
                            bStatus = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }
            return bStatus;
        }


        /// <summary>
        /// Locks the given memory bank, with the same 0x04 type byte as the other tag commands. It
        /// returns true when the reply's status byte is zero.
        /// </summary>
        public bool RfidLockTag(EnRfidTagMemBank bLockedAera)
        {
            bool bStatus = false;
            byte i = 0;
            byte[] bytes = new byte[32];
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;    //length
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_LOCK_TAG;
            bytes[i++] = 0x04;
            bytes[i++] = (byte)bLockedAera;

            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();
                    if (SendCmdData(bytes, i))
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_LOCK_TAG, 1000);
                        if (recvBuf != null && recvBuf[3] == 0x00)
                        {
                            bStatus = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }
            return bStatus;
        }

        /// <summary>
        /// Reads the 9-byte frequency block at 0x90 into freq_param and returns whether a block of
        /// at least 9 bytes arrived.
        /// </summary>
        public bool RfidQueryFrequencyParams(ref RfidFrequencyParam freq_param)
        {
            byte[] recv_data = RfidQueryMutiParam(0, 0x90, 9);
            bool result = false;
            if (recv_data != null && recv_data.Length >= 9)
            {
                // A nonzero first byte is kept as constant_freq, and freValue is left unchanged.
                if (recv_data[0] != 0)
                {
                    freq_param.constant_freq = recv_data[0];
                }
                else
                {
                    freq_param.constant_freq = 0;
                    // When the first byte is zero, the seven values come from indices 2 to 8;
                    // index 1 is skipped. freValue must already exist and hold at least seven
                    // bytes.
                    Array.Copy(recv_data, 2, freq_param.freValue, 0, 7);
                }
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Writes the frequency block in the layout the query reads, and returns the block write's
        /// result.
        /// </summary>
        public bool RfidSetFrequecyParams(RfidFrequencyParam freq_param)
        {
            byte[] temp = new byte[9];
            temp[0] = freq_param.constant_freq;
            // Byte 1 stays zero, and freValue fills bytes 2 to 8, so freValue needs at least seven
            // entries.
            Array.Copy(freq_param.freValue, 0, temp, 2, 7);
            if (this.RfidSetMutiParam(0x00, 0x90, temp))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the kill command with type byte 0x04 and four zero bytes. It returns true when the
        /// reply's status byte is zero.
        /// </summary>
        public bool KillTag()
        {
            bool bStatus = false;
            byte i = 0;
            byte[] bytes = new byte[32];
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;    //length
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_KILL_TAG;
            bytes[i++] = 0x04;                              //membank
            bytes[i++] = 0x00;
            bytes[i++] = 0x00;
            bytes[i++] = 0x00;
            bytes[i++] = 0x00;

            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();
                    if (SendCmdData(bytes, i))
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_KILL_TAG, 1000);
                        if (recvBuf == null)
                        {
                            bStatus = false;
                        }
                        // When recvBuf is null this indexing throws; the catch leaves bStatus
                        // false.
                        if (recvBuf[3] == 0x00)
                        {
                            bStatus = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
				finally
				{
					mModuleMutex.ReleaseMutex();
				}
            }
            return bStatus;
        }

        /// <summary>
        /// tagdata serves only as an output buffer: the command frame carries none of its bytes. On
        /// a long enough reply its first RFID_EPC_UNION_SIZE bytes are overwritten and true is
        /// returned.
        /// </summary>
        public bool TestWriteTag(byte[] tagdata)
        {
            // The caller's array must hold RFID_EPC_UNION_SIZE bytes to receive the copy.
            if (tagdata == null || tagdata.Length < RFID_EPC_UNION_SIZE)
            {
                return false;
            }
            byte i = 0;
            byte[] bytes = new byte[32];
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;    //length
            bytes[i++] = (byte)EnCommand.RFID_COMMAND_TEST_EPC;

            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;

            bool bStatus = false;
            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();
                    if (SendCmdData(bytes, i))
                    {
                        byte[] recvBuf = RfidReceivedData((byte)EnCommand.RFID_COMMAND_TEST_EPC, 1000);
                        if (recvBuf == null)
                        {
                            bStatus = false;
                        }
                        else if (recvBuf[1] >= 15)
                        {
                            for (int index = 0; index < RFID_EPC_UNION_SIZE; index++)
                            {
                                tagdata[index] = recvBuf[4 + index];
                            }
                            bStatus = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
				finally
				{
					mModuleMutex.ReleaseMutex();
				}
            }
            return bStatus;
        }

        /// <summary>
        /// Writes an 8-byte EPC, optionally locking the EPC bank afterwards. It returns the
        /// module's status byte, or 255 when the input is too short or no matching reply arrives.
        /// </summary>
        public int RfidWriteEpc8Bytes(byte[] epcbytes, bool bIsLockAfterWrite)
        {
            //epc tag 8 bytes writing
            int j = 0;
            int status = 255;	//WR_ERR_CodeUnknown
            byte sentCmd = 0;
            if (epcbytes == null)
            {
                return 255;
            }
            // RFID_EPC_UNION_SIZE - 4 is 8, so at least eight bytes are required; any extra bytes
            // are ignored.
            if (RFID_EPC_UNION_SIZE - 4 > epcbytes.Length)
            {
                return 255;
            }
            byte i = 0;
            byte[] bytes = new byte[32];
            bytes[i++] = RFID_COMMAND_HEADER;
            bytes[i++] = 0;    //length
            // The lock flag chooses between two command codes. The same code is kept in sentCmd so
            // the reply is requested by the code actually sent.
            if (bIsLockAfterWrite)
            {
                bytes[i++] = (byte)EnCommand.RFID_COMMAND_WRITE_8BYTES_LOCK;
                sentCmd = (byte)EnCommand.RFID_COMMAND_WRITE_8BYTES_LOCK;
            }
            else
            {
                bytes[i++] = (byte)EnCommand.RFID_COMMAND_WRITE_8BYTES_NOLOCK;
                sentCmd = (byte)EnCommand.RFID_COMMAND_WRITE_8BYTES_NOLOCK;
            }
            // After the eight data bytes, i is 11, so the length byte is 10 and the checksum sits
            // at index 11.
            for (j = 0; j < RFID_EPC_UNION_SIZE - 4; j++)
            {
                bytes[i++] = epcbytes[j];
            }
            bytes[1] = (byte)(i - 1);
            bytes[i] = RfidCaculateCheckSum(bytes, i);
            i++;

            if (mModuleMutex != null && mModuleMutex.WaitOne(1000, false))
            {
                try
                {
                    RfidClearRecvBuf();
                    if (SendCmdData(bytes, i))
                    {
                        byte[] recvBuf = RfidReceivedData(sentCmd, 1000);
                        // Only a reply whose length byte is 3 supplies a status; the status value
                        // is returned as-is, without a zero check.
                        if (recvBuf != null && recvBuf[1] == 3)
                        {
                            status = recvBuf[3];
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }
            return status;
        }

        #endregion
    }

}
