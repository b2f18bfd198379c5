using System;

namespace ContextService
{
    class ContextService
    {
        // The folder the running program started from.
        static public readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
    }
}
