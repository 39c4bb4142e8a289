// The start: reads commands from standard input, or from the file given as the argument.
using System;
using System.IO;

namespace SkinTrade.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            using var host = new Host(Console.Out, paced: true);
            host.Print("run folder: " + host.RunFolder);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                try { host.Execute(line); }
                catch (Exception e) when (e is CommandException || e is InvalidOperationException)
                {
                    host.Print("! " + e.Message);
                }
            }
            return 0;
        }
    }
}
