/*
 * Repeatedly reads a file extension from the console, recursively lists matching files under the
 * current directory with zero-based indexes, then prints a separator and asks again.
 */
using System;
using System.IO;


namespace test_char
{
    class Program
    {
        static void Main(string[] args)
        {
            // The loop has no exit condition, so the program runs until the process is stopped.
            while (true)
            {
                Console.WriteLine("введите тип файлла по которому\nбудет производится поиск в текущей дирректории");
                var extension = Console.ReadLine();
                Console.WriteLine("идёт поиск...");
                // The input is appended after "*." as typed, so "txt" gives the pattern "*.txt".
                var files = Directory.GetFiles(Environment.CurrentDirectory, "*." + extension, SearchOption.AllDirectories);
                Console.WriteLine("результат поиска");
                long index = 0;
                foreach (var item in files)
                {
                    // index counts in step with the loop, so the first match prints as [0].
                    Console.WriteLine("[{0}]\n   {1}", index, files[index]);
                    index++;
                }
                Console.WriteLine("================");
            }
        }
    }
}
