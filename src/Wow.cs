/*
 * Forwards Environment.Is64BitOperatingSystem, which reports the system's bitness, not this
 * process's.
 */
using System;

namespace Instalace
{
    public static class Wow
    {
        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }
    }
}
