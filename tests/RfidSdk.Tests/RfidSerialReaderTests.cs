using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using RfidStandIn;
using Xunit;

namespace RfidSdk.Tests
{
    /// <summary>
    /// Each test runs a RfidSerialReader against the stand-in module over a fresh socat pty pair.
    /// </summary>
    public class RfidSerialReaderTests : IDisposable
    {
        private const string EPC1 = "300833B2DDD9014000000001";
        private const string EPC2 = "300833B2DDD9014000000002";
        private const EnRfidTagMemBank USER = EnRfidTagMemBank.RFID_TAG_MEMBANK_USER;

        private string mDir;
        private Process mSocat;
        private RfidModuleStandIn mModule;
        private RfidSerialReader mReader = new RfidSerialReader();

        public RfidSerialReaderTests()
        {
            mDir = Directory.CreateTempSubdirectory("rfid").FullName;
            string host = Path.Combine(mDir, "A"), module = Path.Combine(mDir, "B");
            mSocat = Process.Start("socat", "pty,raw,echo=0,link=" + host + " pty,raw,echo=0,link=" + module);
            for (int i = 0; i < 250 && !(File.Exists(host) && File.Exists(module)); i++)
            {
                Thread.Sleep(20);
            }
            mModule = new RfidModuleStandIn(module, new string[] { EPC1, EPC2 });
            mModule.Start();
            Assert.True(mReader.ConnectDevice(host, 115200));
        }

        public void Dispose()
        {
            mReader.DisConnectDevice();
            mReader.EndReceiveThread();
            mModule.Stop();
            mSocat.Kill();
            mSocat.WaitForExit();
            Directory.Delete(mDir, true);
        }

        private static string Hex(byte[] bytes)
        {
            return bytes == null ? null : Convert.ToHexString(bytes);
        }

        [Fact]
        public void ConnectVersionDisconnect()
        {
            Assert.Equal("0100", Hex(mReader.GetSoftWareVersion()));
            mReader.DisConnectDevice();
            Assert.Null(mReader.GetSoftWareVersion());
            Assert.True(mReader.ConnectDevice(Path.Combine(mDir, "A"), 115200));
            Assert.Equal("0100", Hex(mReader.GetSoftWareVersion()));
        }

        [Fact]
        public void IdentifyTurnsOverTagsAndAfreshStartsAgain()
        {
            Assert.Equal(EPC1, Hex(mReader.RfidIdentifySingleTag()));
            Assert.True(mReader.AfreshIdentifyTag());
            Assert.Equal(EPC1, Hex(mReader.RfidIdentifySingleTag()));
            Assert.Equal(EPC2, Hex(mReader.RfidIdentifySingleTag()));

            // A module whose reply has status 0 before the EPC: E4 0F 82 00 EPC1, checksum 76.
            mModule.Stop();
            using (SerialPort module = new SerialPort(Path.Combine(mDir, "B"), 115200))
            {
                module.ReadTimeout = 2000;
                module.Open();
                Task<byte[]> identify = Task.Run(() => mReader.RfidIdentifySingleTag());
                for (int n = 0; n < 5; n++)
                {
                    module.ReadByte();
                }
                byte[] reply = Convert.FromHexString("E40F8200" + EPC1 + "76");
                module.Write(reply, 0, reply.Length);
                Assert.Equal(EPC1, Hex(identify.Result));
            }
        }

        [Fact]
        public void WrittenWordsReadBack()
        {
            Assert.True(mReader.RfidWriteMutiWords(USER, 0, 1, new byte[] { 0x12, 0x34 }));
            Assert.True(mReader.RfidWriteMutiWords(USER, 2, 3, new byte[] { 1, 2, 3, 4, 5, 6 }));
            Assert.Equal("12340000010203040506", Hex(mReader.RfidReadTagBlock(USER, 0, 5)));
            Assert.Null(mReader.RfidReadTagBlock(USER, 10, 7));
        }

        [Fact]
        public void WriteEpc8BytesShowsInIdentifyAndLockHolds()
        {
            Assert.Equal(0, mReader.RfidWriteEpc8Bytes(Convert.FromHexString("1111111111111111"), false));
            Assert.Equal("111111111111111100000001", Hex(mReader.RfidIdentifySingleTag()));
            Assert.Equal(0, mReader.RfidWriteEpc8Bytes(Convert.FromHexString("2222222222222222"), true));
            mReader.AfreshIdentifyTag();
            Assert.Equal("222222222222222200000001", Hex(mReader.RfidIdentifySingleTag()));
            Assert.NotEqual(0, mReader.RfidWriteEpc8Bytes(Convert.FromHexString("3333333333333333"), false));
        }

        [Fact]
        public void LockedBankRefusesWrites()
        {
            Assert.True(mReader.RfidLockTag(USER));
            Assert.False(mReader.RfidWriteMutiWords(USER, 0, 1, new byte[] { 0x12, 0x34 }));
            Assert.True(mReader.RfidWriteMutiWords(EnRfidTagMemBank.RFID_TAG_MEMBANK_RESERVED, 0, 1, new byte[] { 0x12, 0x34 }));
        }

        [Fact]
        public void KilledTagIsGoneAndNoLiveTagFails()
        {
            Assert.True(mReader.KillTag());
            Assert.Equal(EPC2, Hex(mReader.RfidIdentifySingleTag()));
            Assert.Equal(EPC2, Hex(mReader.RfidIdentifySingleTag()));
            Assert.True(mReader.KillTag());

            Assert.Null(mReader.RfidIdentifySingleTag());
            Assert.Null(mReader.RfidReadTagBlock(USER, 0, 1));
            Assert.False(mReader.RfidWriteMutiWords(USER, 0, 1, new byte[] { 0x12, 0x34 }));
            Assert.False(mReader.RfidLockTag(USER));
            Assert.False(mReader.RfidEncryptTag());
            Assert.False(mReader.TestWriteTag(new byte[12]));
            Assert.NotEqual(0, mReader.RfidWriteEpc8Bytes(new byte[8], false));
            Assert.False(mReader.KillTag());
        }

        [Fact]
        public void EncryptTagSetsPasswordBigEndianAndTestWriteTagGivesEpc()
        {
            RfidParameter parameter = mReader.RfidQueryDevParams();
            parameter.usPassword = 0x1234;
            Assert.True(mReader.RfidSetDevParams(parameter));
            Assert.True(mReader.RfidEncryptTag());
            Assert.Equal("1234", Hex(mReader.RfidReadTagBlock(EnRfidTagMemBank.RFID_TAG_MEMBANK_RESERVED, 3, 1)));

            byte[] tagdata = new byte[12];
            Assert.True(mReader.TestWriteTag(tagdata));
            Assert.Equal(EPC1, Hex(tagdata));
        }

        [Fact]
        public void ResetBaudRateAndReadMode()
        {
            Assert.True(mReader.RfidResetReader());
            Assert.True(mReader.RfidSetBaudRate(3));
            Assert.Equal(3, mReader.RfidQueryDevParams().baudRate);
            Assert.True(mReader.SetTagReadMode(1));
        }

        [Fact]
        public void DevParamsReadBack()
        {
            RfidParameter set = new RfidParameter();
            set.deviceId = 1; set.power = 20; set.beep = 1; set.epcSize = 6; set.isEncrypt = 1;
            set.usPassword = 0xABCD; set.filterTime = 7; set.readMembank = 2;
            set.workMode = 1; set.intervalTime = 3; set.communicateType = 1; set.wiegandType = 2;
            set.pulseWidth = 50; set.pulsePriod = 200; set.wiegandPos = 4; set.wiegandOutputInterval = 9;
            set.baudRate = 4; set.delayTime = 11;
            Assert.True(mReader.RfidSetDevParams(set));

            RfidParameter got = mReader.RfidQueryDevParams();
            foreach (var field in typeof(RfidParameter).GetFields())
            {
                Assert.Equal(field.GetValue(set), field.GetValue(got));
            }
        }

        [Fact]
        public void FrequencyParamsReadBack()
        {
            RfidFrequencyParam set = new RfidFrequencyParam();
            set.freValue = new byte[] { 1, 2, 3, 4, 5, 6, 7, 0 };
            Assert.True(mReader.RfidSetFrequecyParams(set));
            RfidFrequencyParam got = new RfidFrequencyParam();
            Assert.True(mReader.RfidQueryFrequencyParams(ref got));
            Assert.Equal(0, got.constant_freq);
            Assert.Equal(set.freValue, got.freValue);

            set.constant_freq = 1;
            Assert.True(mReader.RfidSetFrequecyParams(set));
            got = new RfidFrequencyParam();
            Assert.True(mReader.RfidQueryFrequencyParams(ref got));
            Assert.Equal(1, got.constant_freq);
            Assert.Equal(new byte[8], got.freValue);
        }

        [Fact]
        public void InventoryInActiveModeGathersTags()
        {
            Assert.Equal(1, mReader.RfidStartInventory());
            RfidParameter parameter = mReader.RfidQueryDevParams();
            parameter.workMode = 2;
            parameter.intervalTime = 1;
            Assert.True(mReader.RfidSetDevParams(parameter));
            Assert.Equal(2, mReader.RfidStartInventory());

            HashSet<string> seen = new HashSet<string>();
            byte[] tagBuf = new byte[2046];
            for (int round = 0; round < 40 && seen.Count < 2; round++)
            {
                Thread.Sleep(50);
                int tagNum = 0, size = 0;
                mReader.GetLocalTags(ref tagBuf, ref tagNum, ref size);
                // Each tag is [EPC length][EPC bytes].
                for (int pos = 0; pos < size; pos += 1 + tagBuf[pos])
                {
                    seen.Add(Convert.ToHexString(tagBuf, pos + 1, tagBuf[pos]));
                }
            }
            Assert.Equal(new HashSet<string> { EPC1, EPC2 }, seen);
            // Commands still get their replies between the reports.
            Assert.Equal("0100", Hex(mReader.GetSoftWareVersion()));
            Assert.True(mReader.RfidStopInventory());
        }

        [Fact]
        public void CallerErrorsAreRefused()
        {
            Assert.False(mReader.RfidSetBaudRate(5));
            Assert.False(mReader.RfidWriteMutiWords(USER, 0, 2, new byte[3]));
            Assert.Equal(255, mReader.RfidWriteEpc8Bytes(new byte[7], false));
        }

        [Fact]
        public void MissingPortFailsWithoutHanging()
        {
            RfidSerialReader reader = new RfidSerialReader();
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                Assert.False(reader.ConnectDevice(Path.Combine(mDir, "none"), 115200));
                Assert.Null(reader.GetSoftWareVersion());
                Assert.Null(reader.RfidIdentifySingleTag());
                Assert.Null(reader.RfidQueryDevParams());
                Assert.False(reader.RfidSetDevParams(new RfidParameter()));
                Assert.Equal(-2, reader.RfidStartInventory());
                Assert.True(watch.ElapsedMilliseconds < 5000);
            }
            finally
            {
                reader.EndReceiveThread();
            }
        }
    }
}
