using System;
using System.Collections.Generic;
using System.IO;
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
            Host = new Host(TextWriter.Synchronized(_out), paced: false,
                Path.Combine(Path.GetTempPath(), "skintrade-tests", Guid.NewGuid().ToString("N")));
        }

        public void Do(params string[] commands)
        {
            foreach (var c in commands) Host.Execute(c);
        }

        public List<string> Lines => new List<string>(_out.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));

        public void Dispose() => Host.Dispose();
    }
}
