/*
 * Runs test_char.exe under mono in a new temporary folder, then types two queries into the same
 * running program. The folder holds .txt files at three depths, a README with no extension and a
 * .md file. "txt" must list exactly the three .txt paths, in any order, and an empty line must
 * then list only README. The folder is removed after the program is killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Finder.Tests
{
    public class TestCharTests
    {
        [Fact]
        public void ListsMatchingFilesOfAllSubfoldersThenFilesWithoutExtension()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "a", "b"));
            string[] texts = { Path.Combine(folder, "top.txt"), Path.Combine(folder, "a", "one.txt"), Path.Combine(folder, "a", "b", "two.txt") };
            string bare = Path.Combine(folder, "a", "README");
            foreach (string file in new[] { texts[0], texts[1], texts[2], bare, Path.Combine(folder, "a", "b", "notes.md") })
            {
                File.WriteAllText(file, "");
            }

            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test_char.exe"))
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (Process program = Process.Start(start))
            {
                try
                {
                    program.StandardInput.WriteLine("txt");
                    List<string> found = ReadList(program);
                    // Both sides are sorted, so the order in which the program lists files is not
                    // checked.
                    found.Sort();
                    Array.Sort(texts);
                    Assert.Equal(texts, found);

                    program.StandardInput.WriteLine();
                    Assert.Equal(new[] { bare }, ReadList(program));
                }
                finally
                {
                    program.Kill();
                    Directory.Delete(folder, true);
                }
            }
        }

        // Reads one search result: "[n]" lines numbered from 0, each followed by an indented path,
        // up to the closing line of '='.
        static List<string> ReadList(Process program)
        {
            List<string> paths = new List<string>();
            string line;
            while ((line = program.StandardOutput.ReadLine()) != "================")
            {
                // At end of output ReadLine gives null, which never equals the closing line, so
                // without this check the loop would spin forever once the program exits.
                Assert.NotNull(line);
                // Only "[n]" with n equal to the number of paths read so far counts, so prompts
                // and other text are skipped; after two paths only "[2]" matches.
                if (line == "[" + paths.Count + "]")
                {
                    paths.Add(program.StandardOutput.ReadLine().Trim());
                }
            }
            return paths;
        }
    }
}
