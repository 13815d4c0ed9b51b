namespace NorvoZo.WPF.Barcode
{
    /// <summary>
    /// Process-wide trial state: whether a trial control has already started the reminder timer.
    /// </summary>
    internal static class TrialState
    {
        internal static bool MessageShown;
    }
}
