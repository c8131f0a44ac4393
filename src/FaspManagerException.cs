using System;

namespace Norbenor.Transfer
{
    /// <summary>A transfer could not be started, changed or ended</summary>
    public class FaspManagerException : Exception
    {
        public FaspManagerException(string message) : base(message)
        {
        }

        public FaspManagerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
