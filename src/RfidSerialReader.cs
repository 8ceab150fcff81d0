using System;
using System.IO.Ports;
using System.Threading;

namespace RfidSdk
{
    /// <summary>
    /// The reader module on a serial port (8N1). Replies and active-mode reports are gathered in
    /// mReceiveBuffer and handed to the base class as whole frames.
    /// </summary>
    public class RfidSerialReader : RfidReaderBase
    {
        private SerialPort mSerialPort = null;
        // Bytes held in mReceiveBuffer and not yet taken as a frame.
        private int mRecvCount = 0;

        public RfidSerialReader()
        {
            mModuleMutex = new Mutex();
            mTagBufferMutex = new Mutex();
        }

        public bool ConnectDevice(string portName, int baudRate)
        {
            try
            {
                mSerialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                mSerialPort.ReadTimeout = RFID_SERIAL_PORT_TIMEOUT;
                mSerialPort.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override void DisConnectDevice()
        {
            if (mSerialPort != null && mSerialPort.IsOpen)
            {
                mSerialPort.Close();
            }
        }

        protected override bool SendCmdData(byte[] bytes, int length)
        {
            if (mSerialPort == null || !mSerialPort.IsOpen)
            {
                return false;
            }
            try
            {
                mSerialPort.Write(bytes, 0, length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected override void RfidClearRecvBuf()
        {
            // Commands call this holding mModuleMutex, so ReceiveTag is not reading meanwhile.
            mRecvCount = 0;
            if (mSerialPort != null && mSerialPort.IsOpen)
            {
                mSerialPort.DiscardInBuffer();
            }
        }

        protected override byte[] RfidReceivedData(byte dstOrder, int timeout)
        {
            DateTime endTime = DateTime.Now.AddMilliseconds(timeout);
            do
            {
                byte[] frame = TakeFrame(RFID_RESPONSE_HEADER, dstOrder);
                if (frame != null)
                {
                    return frame;
                }
                if (!ReadPort())
                {
                    return null;
                }
            } while (DateTime.Now < endTime);
            return TakeFrame(RFID_RESPONSE_HEADER, dstOrder);
        }

        protected override void ReceiveTag()
        {
            try
            {
                // A command in progress owns the port; its reply comes first.
                if (mModuleMutex == null || !mModuleMutex.WaitOne(10, false))
                {
                    return;
                }
                try
                {
                    ReadPort();
                    //模块->主  [E0]   [0F]   [82]  [0C]  [EPC 12字节]  [校验和]
                    byte[] report;
                    while ((report = TakeFrame(RFID_RESPONSE_NOTIFY, (byte)EnCommand.RFID_COMMAND_IDENTIFY_TAG)) != null)
                    {
                        int epcLen = report[3];
                        if (!mTagBufferMutex.WaitOne(RFID_MAX_TAG_NUMBER, false))
                        {
                            continue;
                        }
                        try
                        {
                            // Each tag is kept as [EPC length][EPC bytes].
                            if (mBuffPos + 1 + epcLen <= MAX_TAG_BUFF_SIZE && iCard < RFID_MAX_TAG_NUMBER)
                            {
                                dealBuffer[mBuffPos++] = (byte)epcLen;
                                Array.Copy(report, 4, dealBuffer, mBuffPos, epcLen);
                                mBuffPos += epcLen;
                                iCard++;
                            }
                        }
                        finally
                        {
                            mTagBufferMutex.ReleaseMutex();
                        }
                    }
                }
                finally
                {
                    mModuleMutex.ReleaseMutex();
                }
            }
            catch (Exception)
            {
                // An exception on the receive thread would end the process.
            }
        }

        /// <summary>
        /// Reads what the port has into mReceiveBuffer, waiting up to RFID_SERIAL_PORT_TIMEOUT ms.
        /// False when the port is not open.
        /// </summary>
        private bool ReadPort()
        {
            if (mSerialPort == null || !mSerialPort.IsOpen)
            {
                return false;
            }
            if (mRecvCount >= mReceiveBuffer.Length)
            {
                mRecvCount = 0;
            }
            try
            {
                mRecvCount += mSerialPort.Read(mReceiveBuffer, mRecvCount, mReceiveBuffer.Length - mRecvCount);
            }
            catch (TimeoutException)
            {
            }
            return true;
        }

        /// <summary>
        /// Takes the first whole frame with this header and command out of mReceiveBuffer. Other
        /// whole frames before it are dropped, and bytes that start no frame are skipped.
        /// </summary>
        private byte[] TakeFrame(byte header, byte command)
        {
            byte[] frame = null;
            int begin = 0;
            while (frame == null && begin + 2 <= mRecvCount)
            {
                int length = mReceiveBuffer[begin + 1] + 2;
                if ((mReceiveBuffer[begin] != RFID_RESPONSE_HEADER && mReceiveBuffer[begin] != RFID_RESPONSE_NOTIFY) || length < 4)
                {
                    begin++;
                    continue;
                }
                if (begin + length > mRecvCount)
                {
                    break;
                }
                // The checksum makes the frame's bytes add to zero.
                if (RfidCaculateCheckSum(mReceiveBuffer, begin, length - 1) != mReceiveBuffer[begin + length - 1])
                {
                    begin++;
                    continue;
                }
                if (mReceiveBuffer[begin] == header && mReceiveBuffer[begin + 2] == command)
                {
                    frame = new byte[length];
                    Array.Copy(mReceiveBuffer, begin, frame, 0, length);
                }
                begin += length;
            }
            mRecvCount -= begin;
            Array.Copy(mReceiveBuffer, begin, mReceiveBuffer, 0, mRecvCount);
            return frame;
        }
    }
}
