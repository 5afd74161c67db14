/*
 * Where the program keeps what outlives an uninstall: its settings and the log of the watch loop.
 */
using System;
using System.IO;

namespace NiimbotBt
{
    public static class Config
    {
        public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NiimbotBT");
    }
}
