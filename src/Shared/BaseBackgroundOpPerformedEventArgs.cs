using System;

namespace LORVARA.LordaRia.Shared
{
    /// <summary>
    /// Carries the message of one background operation.
    /// </summary>
    public class BaseBackgroundOpPerformedEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
