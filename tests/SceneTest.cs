using System;
using System.IO;
using UnityEngine;
using Xunit;

// The engine stand-in is shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts each test on an empty scene with the console captured, and leaves nothing behind.</summary>
    public abstract class SceneTest : IDisposable
    {
        private readonly StringWriter m_log = new StringWriter();
        private readonly TextWriter m_console = Console.Out;

        protected SceneTest()
        {
            Engine.Clear();
            UnityEngine.Random.InitState(7);
            Console.SetOut(m_log);
        }

        /// <summary>What was printed since the last call.</summary>
        protected string TakeLog()
        {
            string text = m_log.ToString();
            m_log.GetStringBuilder().Clear();
            return text;
        }

        protected static int Count(string text, string part)
        {
            return text.Split(new string[] { part }, StringSplitOptions.None).Length - 1;
        }

        public void Dispose()
        {
            Engine.Clear();
            Console.SetOut(m_console);
        }
    }
}
