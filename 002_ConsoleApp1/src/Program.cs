/*
 * Prints the name and id of every network interface on the machine as one JSON array, built by a
 * static method that Main calls.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text.Json;
 
namespace ConsoleApp1
{
    class Program
    {
        static void Main(string[] args)
        {
            ShowInterfaceSummary();
        }


        public static void ShowInterfaceSummary()
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

            // Each interface adds one dictionary, serialized as a JSON object with keys "name" and
            // "id", in the order returned above.
            List<Dictionary<string,string>> ret = new List<Dictionary<string, string>>();
            
            foreach (NetworkInterface netInter in interfaces)
            {
                Console.OutputEncoding = System.Text.Encoding.UTF8;
                Dictionary<string, string> dic = new Dictionary<string, string> ();
                dic.Add("name",netInter.Name);
                dic.Add("id",netInter.Id);
                ret.Add(dic);
            }
            
            // An empty list serializes as "[]".
            Console.WriteLine(JsonSerializer.Serialize(ret));
        }
    }
}
