/*
 * Runs the example host unpaced for tests and captures its printed output in memory, so a test can
 * send commands and read back what a player sees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkinTrade.Example;

namespace SkinTrade.Tests
{
    /// <summary>The example's host, unpaced, with its printed lines collected.</summary>
    internal sealed class Run : IDisposable
    {
        public readonly Host Host;
        private readonly StringWriter _out = new StringWriter();

        public Run()
        {
            // Each run gets its own new folder under the temp directory, named by a fresh GUID, so
            // tests never share saved files.
            Host = new Host(TextWriter.Synchronized(_out), paced: false,
                Path.Combine(Path.GetTempPath(), "skintrade-tests", Guid.NewGuid().ToString("N")));
        }

        public void Do(params string[] commands)
        {
            foreach (var c in commands) Host.Execute(c);
        }

        /// <summary>The texts the player sees now (one `show`).</summary>
        public List<string> Sees(string who)
        {
            // Lines printed before this show are skipped, so only this call's output is searched
            // and lines for other players are dropped.
            int from = Lines.Count;
            Do("show " + who);
            string prefix = who + " sees: ";
            return Lines.Skip(from).Where(l => l.StartsWith(prefix)).Select(l => l.Substring(prefix.Length)).ToList();
        }

        public List<string> Lines => new List<string>(_out.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));

        public void Dispose() => Host.Dispose();
    }
}
