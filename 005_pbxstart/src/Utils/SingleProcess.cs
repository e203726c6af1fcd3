using System;
using System.Collections.Generic;
using System.Threading;

namespace pbxstart.Utils
{
    /// <summary>
    /// One running instance per name: a second instance ends at once.
    /// </summary>
    public static class SingleProcess
    {
        private static readonly List<Mutex> held = new List<Mutex>();

        public static void Singling(string[] names)
        {
            foreach (string name in names)
            {
                bool createdNew;
                Mutex mutex = new Mutex(true, "pbxstart_" + name, out createdNew);
                if (!createdNew)
                {
                    App.log.Warn("{0} is already running", name);
                    Environment.Exit(0);
                }
                held.Add(mutex);
            }
        }
    }
}
