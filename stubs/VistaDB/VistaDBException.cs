// Stand-in for the database engine's exception: the engine refuses an operation with it.
using System;

namespace VistaDB.Diagnostic
{
    [Serializable]
    public class VistaDBException : Exception
    {
        public VistaDBException(string message)
            : base(message)
        {
        }
    }
}
