using System;

namespace LORVARA.LordaRia.Shared
{
    /// <summary>
    /// Receives the exceptions that a component catches; the caller hands it in.
    /// </summary>
    public interface IExceptionHandler
    {
        void Handle(Exception exception);
    }
}
