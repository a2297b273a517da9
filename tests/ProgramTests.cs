/*
 * Runs the built program as its own process in a temporary folder, with AIOUSB_ADC_INPUT pointing
 * at a file of seven input values. It answers the program's prompts on standard input, then checks
 * the totals and the first samples in the console output, and every line of the RawData.txt it
 * writes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConsoleApplication1.Tests {
    public class ProgramTests {
        [Fact]
        public void SamplingRunStreamsTheInputAndWritesRawData() {
            string folder = Directory.CreateTempSubdirectory().FullName;
            short[] input = { -1, 2, -3, 4, 32767, -32768, 0 };
            File.WriteAllText(Path.Combine(folder, "input.txt"), string.Join(" ", input));
            // The assembly path is quoted so that spaces in it don't split the argument.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + typeof(Program).Assembly.Location + "\"") {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["AIOUSB_ADC_INPUT"] = Path.Combine(folder, "input.txt");
            using (Process program = Process.Start(start)) {
                // Two returns answer the program's prompts. Closing the stream then gives
                // end-of-input to any later read.
                program.StandardInput.Write("\n\n");
                program.StandardInput.Close();
                string output = program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
                // 768 × 1024 = 786432 samples, which is 24 callbacks of 32768.
                Assert.Contains("Total samplecount = 768.000k.\nTotal number of callbacks = 24.\n", output);
                Assert.Contains("\n-1\n2\n-3\nPress Return to terminate the program...", output);
            }
            // Three samples a row, each as its raw 16-bit pattern.
            string[] expected = Enumerable.Range(0, 262144)
                .Select(row => string.Join("; ", Enumerable.Range(3 * row, 3).Select(i => (ushort)input[i % input.Length])))
                .ToArray();
            Assert.Equal(expected, File.ReadAllLines(Path.Combine(folder, "RawData.txt")));
            Directory.Delete(folder, true);
        }
    }
}
