/*
 * Tests the AIOUSB wrapper against five boards, by their error messages and by the values that the
 * boards hand back. Each test works on a board index, and most use board 0. The EEPROM,
 * digital-line and sampling tests write through one call and check the result through another. The
 * analog tests start the board's counter as the sample clock and then check that the samples they
 * collect run on without a gap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace ConsoleApplication1.Tests {
    // Five simulated boards (tests.runsettings), indices 0 to 4 with serial numbers 1 to 5, whose
    // analog input is the stand-in's ramp.
    public class AIOUSBTests {
        /// <summary>
        /// Assert.Throws&lt;Exception&gt; matches only the exact type Exception and not a subclass,
        /// so each checked call must throw a plain Exception whose message is returned.
        /// </summary>
        static string Fails(Action call) {
            return Assert.Throws<Exception>(call).Message;
        }

        /// <summary>
        /// Expects samples[0], samples[0]+1 and so on. The cast to short wraps, so a run such as
        /// 32766, 32767, -32768 still passes. An empty array throws on samples[0].
        /// </summary>
        static void AssertConsecutive(short[] samples) {
            Assert.Equal(Enumerable.Range(samples[0], samples.Length).Select(i => (short)i), samples);
        }

        [Fact]
        public void FindsTheBoardAndItsIdentity() {
            // The indices of the five boards come back in order.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, AIOUSB.GetDevices());
            AIOUSB.DeviceInfo info = AIOUSB.QueryDeviceInfo(0);
            Assert.Equal("Simulated ADC board", info.ProductName);
            Assert.Equal(4, info.DIOBytes);
            Assert.Equal(1, info.Counters);
            Assert.Equal("1", AIOUSB.GetDeviceSerialNumber(0));
            Assert.Equal("SIM-0000000000000001", AIOUSB.GetDeviceUniqueString(0));
            Assert.Equal("5", AIOUSB.GetDeviceSerialNumber(4));
            AIOUSB.CloseDevice(0);
            AIOUSB.ClearDevices();
        }

        [Fact]
        public void FindsBoardsBySerialNumberAndEEPROM() {
            Assert.Equal(0, AIOUSB.GetDeviceBySerialNumber("1"));
            Assert.Equal(4, AIOUSB.GetDeviceBySerialNumber("5"));
            Assert.Equal("Device with specified serial number not found.", Fails(() => AIOUSB.GetDeviceBySerialNumber("6")));
            // The string is written at address 0, followed by its zero byte.
            AIOUSB.CustomEEPROMWriteString(0, 0, "AB");
            // The single-byte search matches 'A' at address 0 but not the 'B' at address 1, as the
            // next line shows.
            Assert.Equal(new[] { 0 }, AIOUSB.GetDevicesByEEPROMByte((byte)'A'));
            Assert.Empty(AIOUSB.GetDevicesByEEPROMByte((byte)'B'));
            // The 'B' at address 1 and the zero byte after it match, which shows that the write
            // stored that terminator.
            Assert.Equal(new[] { 0 }, AIOUSB.GetDevicesByEEPROMData(1, new byte[] { (byte)'B', 0 }));
            Assert.Empty(AIOUSB.GetDevicesByEEPROMData(0, new byte[] { (byte)'B' }));
            Assert.Equal(new[] { 0 }, AIOUSB.GetDevicesByEEPROMString(0, "AB"));
            // "A" doesn't match because the stored string goes on with 'B'.
            Assert.Empty(AIOUSB.GetDevicesByEEPROMString(0, "A"));
        }

        [Fact]
        public void WritesAndReadsTheCustomEEPROM() {
            AIOUSB.CustomEEPROMWriteString(0, 100, "board A");
            Assert.Equal("board A", AIOUSB.CustomEEPROMReadString(0, 100));
            AIOUSB.CustomEEPROMWriteBytes(0, 250, new byte[] { 1, 2, 3, 4, 5, 6 });
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, AIOUSB.CustomEEPROMReadBytes(0, 250, 6));
            // Address 252 is the third byte of the block written at 250, so it holds 3.
            Assert.Equal(3, AIOUSB.CustomEEPROMReadByte(0, 252));
            // No zero byte up to the end of the EEPROM: the string stops there.
            Assert.Equal("\u0001\u0002\u0003\u0004\u0005\u0006", AIOUSB.CustomEEPROMReadString(0, 250));
        }

        [Fact]
        public void EEPROMAccessPastItsEndOrOfNoBytesThrows() {
            string readBeyond = "Physical size of EEPROM is only 256 bytes. Can't read beyond that.";
            Assert.Equal(readBeyond, Fails(() => AIOUSB.CustomEEPROMReadString(0, 256)));
            // The range 250 to 256 is 7 bytes, which is one past the 256-byte EEPROM.
            Assert.Equal(readBeyond, Fails(() => AIOUSB.CustomEEPROMReadBytes(0, 250, 7)));
            Assert.Equal("Can't read less than one byte.", Fails(() => AIOUSB.CustomEEPROMReadBytes(0, 0, 0)));
            Assert.Equal("Physical size of EEPROM is only 256 bytes. Can't write beyond that.",
                Fails(() => AIOUSB.CustomEEPROMWriteBytes(0, 250, new byte[7])));
            Assert.Equal("Can't write less than one byte.", Fails(() => AIOUSB.CustomEEPROMWriteBytes(0, 0, new byte[0])));
            // The string and its zero byte don't fit in the last 6 bytes: the driver refuses it.
            Assert.Equal("Error 87: ERROR_INVALID_PARAMETER", Fails(() => AIOUSB.CustomEEPROMWriteString(0, 250, "abcdef")));
        }

        [Fact]
        public void WritesAndReadsTheDigitalLines() {
            // The four bytes read back as one little-endian int, so byte 1 = 0xFF gives
            // 0x0000FF00.
            AIOUSB.DIO_Configure(0, false, 0x0002, new byte[] { 0x00, 0xFF, 0x00, 0x00 });
            Assert.Equal(0x0000FF00, AIOUSB.DIO_ReadAll(0));
            // A two-byte write sets bytes 0 and 1. The read-back of 0x3412 shows bytes 2 and 3 at
            // zero.
            AIOUSB.DIO_WriteAll(0, new byte[] { 0x12, 0x34 });
            Assert.Equal(0x3412, AIOUSB.DIO_ReadAll(0));
            // unchecked is needed because 0x80563412 is above int.MaxValue. The low byte goes to
            // byte 0.
            AIOUSB.DIO_WriteAll(0, unchecked((int)0x80563412));
            byte[] lines = new byte[4];
            AIOUSB.DIO_ReadAll(0, lines);
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x80 }, lines);
            AIOUSB.DIO_Write8(0, 2, 0xA5);
            Assert.Equal(0xA5, AIOUSB.DIO_Read8(0, 2));
            // Bit 8 is the lowest bit of byte 1, which held 0x34, so setting it makes 0x35.
            AIOUSB.DIO_Write1(0, 8, true);
            Assert.True(AIOUSB.DIO_Read1(0, 8));
            Assert.Equal(0x35, AIOUSB.DIO_Read8(0, 1));
            AIOUSB.DIO_Write1(0, 8, false);
            Assert.False(AIOUSB.DIO_Read1(0, 8));
        }

        [Fact]
        public void DigitalReadIntoBytesTakesOneToFourBytes() {
            Assert.Equal("Cannot read into empty array.", Fails(() => AIOUSB.DIO_ReadAll(0, new byte[0])));
            Assert.Equal("Cannot read more than 32 input bits.", Fails(() => AIOUSB.DIO_ReadAll(0, new byte[5])));
        }

        [Fact]
        public void BulkAcquireReturnsTheSamplesOnceAllAreIn() {
            AIOUSB.CTR_StartOutputFreq(0, 0, 0);
            // The 2000 bytes become 1000 16-bit samples.
            AIOUSB.ADC_BulkAcquire(0, 2000);
            // No sample comes while the counter is stopped.
            Assert.Empty(AIOUSB.getBulkBytes(0));
            // Starting the counter at 1 MHz clocks the acquisition. ADC_BulkPol reports a nonzero
            // value until every sample is in.
            AIOUSB.CTR_StartOutputFreq(0, 0, 1000000);
            while (AIOUSB.ADC_BulkPol(0) != 0) {
                Thread.Sleep(1);
            }
            short[] samples = AIOUSB.getBulkInt16(0);
            Assert.Equal(1000, samples.Length);
            AssertConsecutive(samples);
            // The bytes are the samples in BitConverter's byte order.
            Assert.Equal(samples.SelectMany(BitConverter.GetBytes), AIOUSB.getBulkBytes(0));
        }

        [Fact]
        public void ContinuousStreamingHandsBuffersToTheCallbackUntilEnded() {
            List<short[]> buffers = new List<short[]>();
            List<uint> contexts = new List<uint>();
            // BufSize is in bytes, so halving it gives the sample count. The lock is there because
            // the callback may run on another thread while the test reads the lists.
            AIOUSB.ADCallback callback = (pBuf, BufSize, Flags, Context) => {
                short[] samples = new short[BufSize / 2];
                Marshal.Copy(pBuf, samples, 0, samples.Length);
                lock (buffers) {
                    buffers.Add(samples);
                    contexts.Add(Context);
                }
            };
            // The 1024 matches the samples per buffer that are checked below, and the 7 comes back
            // as each callback's Context.
            AIOUSB.ADC_BulkContinuousCallbackStartClocked(0, 1024, 64, 7, callback, 1000000);
            Stopwatch waited = Stopwatch.StartNew();
            // The wait gives up after 10 s, and the assert below then fails if fewer than 3
            // buffers came.
            while (buffers.Count < 3 && waited.ElapsedMilliseconds < 10000) {
                Thread.Sleep(1);
            }
            Assert.Equal(0, AIOUSB.ADC_BulkContinuousEnd(0));
            int handed = buffers.Count;
            // The count must not change in the 50 ms after End returns. KeepAlive keeps the
            // delegate, and so its native pointer, alive until then.
            Thread.Sleep(50);
            GC.KeepAlive(callback);
            Assert.Equal(handed, buffers.Count);
            Assert.True(handed >= 3);
            Assert.All(buffers, samples => Assert.Equal(1024, samples.Length));
            Assert.All(contexts, context => Assert.Equal(7u, context));
            // The samples run on across buffer edges, so no sample was dropped between callbacks.
            AssertConsecutive(buffers.SelectMany(samples => samples).ToArray());
        }

        [Fact]
        public void CallsWithAnIndexThatHasNoBoardThrow() {
            // The valid indices are 0 to 4.
            Assert.Equal("Invalid device index requested.", Fails(() => AIOUSB.CTR_StartOutputFreq(5, 0, 1000)));
        }
    }
}
