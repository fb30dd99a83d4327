/*
 * Runs the built ConsoleApp1 with dotnet and parses its standard output as a JSON array of objects
 * with string fields name and id. That array must equal, in the same order, the adapters the test
 * process itself enumerates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using Xunit;

namespace ConsoleApp1.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void PrintsEveryAdapterNameAndIdInOrderAsJson()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ConsoleApp1.dll"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            string output;
            using (Process program = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the
                // program.
                output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                Assert.Equal(0, program.ExitCode);
            }

            var printed = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(output);
            var expected = NetworkInterface.GetAllNetworkInterfaces()
                .Select(adapter => new Dictionary<string, string> { ["name"] = adapter.Name, ["id"] = adapter.Id })
                .ToList();
            // Keeps the test from passing by comparing two empty lists.
            Assert.NotEmpty(expected);
            Assert.Equal(expected, printed);
        }
    }
}
