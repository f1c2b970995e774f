using System;
using System.Collections.Generic;
using System.Diagnostics;

using Xunit;

// The tests share the Trace listeners and the managers' single instances, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MasterService.Tests
{
    /// <summary>
    /// Collects the log lines that NVRUtil writes through Trace while a test runs.
    /// </summary>
    public class LogCapture : TraceListener
    {
        private readonly List<string> m_Lines = new List<string>();

        public LogCapture()
        {
            Trace.Listeners.Add(this);
        }

        public List<string> Matching(string text)
        {
            lock (m_Lines)
            {
                return m_Lines.FindAll(line => line.Contains(text));
            }
        }

        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
            lock (m_Lines)
            {
                m_Lines.Add(message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
