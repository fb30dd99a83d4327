/*
 * Starts the Finder singleton, waits ten seconds, then prints its NAS list to standard output as
 * JSON and returns 0; an exception while fetching or serializing returns exit code 1.
 */
using Finder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZENRATEC
{
    class NasInfoFinder
    {
        static int Main()
        {
            Finder.Finder finder = Finder.Finder.Instance;
            finder.start();
            // Fixed 10,000 ms wait before the list is read.
            Thread.Sleep(1000 * 10);

            try
            {
                List<NasInfo> nInfoList = finder.getNasInfoList();

                //jsonデータに整形して標準出力
                string json = JsonConvert.SerializeObject(nInfoList);
                Console.WriteLine(json);

                finder.stop();
                // One-second pause after stop() before returning.
                Thread.Sleep(1000 * 1);
                return 0;
            }

            //データが取れなそうなら、エラー終了
            catch (Exception)
            {
                return 1;
            }

        }


    }
}
