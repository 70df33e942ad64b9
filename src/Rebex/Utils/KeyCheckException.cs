using System;

namespace Rebex.Utils
{
    /// <summary>
    /// Raised when the component's licence key is missing or cannot be verified.
    /// </summary>
    internal class KeyCheckException : Exception
    {
        public KeyCheckException(string message)
            : base(message)
        {
        }
    }
}
