/*
 * Brings up the network namespaces with lan.sh, starts three NasDevice processes configured by
 * their arguments, runs NasInfoFinder.exe once and compares its JSON output with two expected
 * devices, so the device given an empty model name must be missing. StartDevice makes sure each
 * device listens before the finder runs, and the finally block takes the network down even when an
 * assertion fails.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ZENRATEC.Tests
{
    // Runs as the README does, in the stand-in LAN of stubs/lan.sh (needs root): the devices in
    // lan-nas, NasInfoFinder in lan-pc, never in the machine's own network.
    public class NasInfoFinderTests
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void PrintsEveryDeviceWithAModelNameThatAnswersInTheLan()
        {
            Run("bash", Quote(Path.Combine(Bin, "lan.sh")) + " up 10.97.0.2 10.97.0.3 10.97.0.4");
            try
            {
                // Arguments follow NasDevice's usage order; addresses after the first are the ones
                // expected in subNet.
                StartDevice("10.97.0.2,10.97.0.12", "00:11:32:AA:BB:01", "store-one", "TS-451", "3832000000000000", "8080", "443", "1", "0", "2", "0");
                StartDevice("10.97.0.3,10.97.0.13,10.97.0.23,10.97.0.33", "00:11:32:AA:BB:02", "backup-two", "TVS-872", "43fe350000000000", "5000", "5001", "0", "1", "3", "65536");
                StartDevice("10.97.0.4,10.97.0.14", "00:11:32:AA:BB:03", "no-model", "", "43fe350000000000", "80", "443", "0", "0", "1", "0");

                string output;
                using (Process finder = Start("ip", "netns exec lan-pc mono " + Quote(Path.Combine(Bin, "NasInfoFinder.exe"))))
                {
                    output = finder.StandardOutput.ReadToEnd();
                    finder.WaitForExit();
                    Assert.Equal(0, finder.ExitCode);
                }

                JArray expected = JArray.FromObject(new object[]
                {
                    new { IP = "10.97.0.2", adminPort = 8080, secureAdminPort = 443, enableHTTPS = true, forceEnableHTTPS = false, modelName = "TS-451", sfirmware = "3.8500", name = "store-one", MAC = "00:11:32:AA:BB:01", storageVersion = 2, subtype = 0, subNet = new[] { "10.97.0.12" } },
                    new { IP = "10.97.0.3", adminPort = 5000, secureAdminPort = 5001, enableHTTPS = false, forceEnableHTTPS = true, modelName = "TVS-872", sfirmware = "4.3.5", name = "backup-two", MAC = "00:11:32:AA:BB:02", storageVersion = 3, subtype = 65536, subNet = new[] { "10.97.0.13", "10.97.0.23", "10.97.0.33" } },
                });
                // Sorting by IP text keeps the comparison independent of the order devices
                // answered; these addresses differ only in their last digit.
                JArray found = new JArray(JArray.Parse(output).OrderBy(device => (string)device["IP"]));
                foreach (JObject device in found)
                {
                    // The expected objects carry sfirmware but no firmware property, so it is
                    // dropped before comparing.
                    device.Remove("firmware");
                }
                // Comparing JSON text also compares property order, so the expected anonymous
                // objects must list properties in the order the finder writes them.
                Assert.Equal(expected.ToString(), found.ToString());
            }
            finally
            {
                Run("bash", Quote(Path.Combine(Bin, "lan.sh")) + " down");
            }
        }

        // Starts a stand-in device in lan-nas and waits until it listens.
        static void StartDevice(params string[] values)
        {
            // Every value is quoted so an empty model name stays an argument; unquoted it would
            // vanish, and NasDevice, seeing ten arguments, would print its usage and exit.
            Process device = Start("ip", "netns exec lan-nas mono " + Quote(Path.Combine(Bin, "NasDevice.exe")) + " " + string.Join(" ", values.Select(Quote)));
            Assert.StartsWith("NAS device", device.StandardOutput.ReadLine());
        }

        static void Run(string file, string arguments)
        {
            using (Process process = Start(file, arguments))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        static Process Start(string file, string arguments)
        {
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        static string Quote(string value)
        {
            return "\"" + value + "\"";
        }
    }
}
