using System;

namespace LORVARA.LordaRia.Shared
{
    /// <summary>
    /// Events shared by all components, so that whoever listens hears of their background operations.
    /// </summary>
    public static class SharedEvents
    {
        public static event EventHandler<BaseBackgroundOpPerformedEventArgs> BackgroundOpPerformed;

        public static void OnBackgroundOpPerformed(object sender, BaseBackgroundOpPerformedEventArgs e)
        {
            BackgroundOpPerformed?.Invoke(sender, e);
        }
    }
}
