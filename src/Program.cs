using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Threading;

namespace ConsoleApplication1
{
    class Program
    {
        static int DeviceIndex = 0;
        private static short[] ResultData = new short[] { };
        static int callBackCounter = 0;


        static ushort isOutMask = 0;
        static byte[] Data = new byte[12];
        
        private static void ADCallbackReport(IntPtr pBuf, UInt32 BufSize, UInt32 Flags, UInt32 Context)
        {
            // BufSize is in bytes and each sample is a 16-bit short, so 65536 bytes give 32768
            // samples.
            short[] x = new short[BufSize / 2];
            Marshal.Copy(pBuf, x, 0, x.Length);
            // Concat plus ToArray copies the whole array on every callback, so each callback costs
            // more as the data grows.
            ResultData = ResultData.Concat(x).ToArray();
            callBackCounter++;
            AIOUSB.DIO_Write1(DeviceIndex, 8, true);
            
        }

        static void Main(string[] args)
        {
            double OutputFreq = 0.0;

            AIOUSB.ADCallback ADCCallBackRutine = ADCallbackReport;
                        
            //Clock out Ch0 Freq
            //----------------
            AIOUSB.CTR_StartOutputFreq(DeviceIndex, 0, OutputFreq); //Stop on-board trigger
            //----------------

            Byte[] Config = new Byte[] { 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 0, 5, 49, 0, 0 };
            AIOUSB.ADC_SetConfig(DeviceIndex, Config);
            AIOUSB.ADC_SetCal(DeviceIndex, ":1TO1:");

            //----------------
            isOutMask = 0x0002;
            // Only this byte of Data is set before the lines are configured; every other byte
            // stays 0.
            Data[1] = 0x00FF;
            AIOUSB.DIO_Configure(DeviceIndex, false, isOutMask, Data);
            //----------------

            //Set the trigger frequency (clock on Ch0).
            //----------------
            OutputFreq = 1000000.0 / 6;
            //----------------

            Console.WriteLine("Press Return to start sampling 768k samples at 500kHz");
            Console.ReadLine();

        // Get a timer reference so we can see how long sampling took
            double C_TimerStart = DateTime.Now.TimeOfDay.TotalMilliseconds;

        // Set the output value low so that we can trigger on it when the output freq is terminated
            AIOUSB.DIO_Write1(DeviceIndex, 8, false);

            bool trigSent = false;

            AIOUSB.ADC_BulkContinuousCallbackStart(DeviceIndex, 32768, 64, 1437226410, ADCCallBackRutine);
            AIOUSB.CTR_StartOutputFreq(DeviceIndex, 0, OutputFreq);
            // Get data until Resultdata.Length grows to 786,432.
            // If the device sends invalid data, or the device driver messes up getting the packets
            // to us, then this look could hang if its not done doing it job.
            do
            {
                Thread.Sleep(0);
                if ((callBackCounter > 0) && (!trigSent))
                {
                    // Fires once, on the first loop pass that sees a callback, so the instrument
                    // is signalled as soon as data arrives.
                    AIOUSB.DIO_Write1(DeviceIndex, 8, true); // Trigger external instrument to stop
                    Console.WriteLine("CallBack Counter = {0}", callBackCounter);
                    trigSent = true;
                }
                Console.Write("\r" + ResultData.Length);
            } while (ResultData.Length < 786432);

            AIOUSB.ADC_BulkContinuousEnd(DeviceIndex);
            // Keeps the callback delegate reachable until streaming has ended; otherwise the
            // garbage collector could collect it while the driver still calls through it.
            GC.KeepAlive(ADCCallBackRutine);
            

            // Get a timer reference so we can see how long sampling took
            double C_TimerEnd = DateTime.Now.TimeOfDay.TotalMilliseconds;
            Console.WriteLine("Done! Total time in milleseconds = {0:F2}.", (C_TimerEnd - C_TimerStart));
            // Dividing by 1024 makes 786432 samples print as 768.000k.
            Console.WriteLine("Total samplecount = {0:F3}k.", ResultData.Length / 1024.0);
            Console.WriteLine("Total number of callbacks = {0}.", callBackCounter);
            // Compares elapsed time with 1572 ms; 786432 samples at 500 kHz take about 1572.9 ms,
            // so 0% means no time beyond sampling.
            Console.WriteLine("Total overhead = {0:F2}%", (((C_TimerEnd-C_TimerStart)/1572.0) - 1)*100);

        // This part is optional: We convert the buffer of int to a string and save it to file
            StreamWriter SW = new StreamWriter("RawData.txt", false);
            int counter = 0;
            foreach (Int16 Value in ResultData)
            {
                counter++;
                // Every third sample ends a line, so each row of the file holds three readings.
                if ((counter % 3) == 0)
                {
                    // The cast to UInt16 writes the raw 16-bit pattern, so a negative short prints
                    // as a value above 32767.
                    SW.WriteLine("{0}", (UInt16)Value);
                }
                else
                {
                    SW.Write("{0}; ", (UInt16)Value);
                }
                if (counter < 4)
                    Console.WriteLine("{0}", Value);
            }
            SW.Close();

        // Stop the clocks
            OutputFreq = 0.0;
            // A frequency of 0 stops the counter output, the same way as before sampling began.
            AIOUSB.CTR_StartOutputFreq(DeviceIndex, 0, OutputFreq);

            Console.WriteLine("Press Return to terminate the program...");
            Console.ReadLine();
        }
    }
}
