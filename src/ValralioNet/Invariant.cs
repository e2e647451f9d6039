namespace ValralioNet
{
    public static class Invariant
    {
        /// <summary>
        /// Traces an error when the condition is false; execution goes on.
        /// </summary>
        public static void Assert(bool condition, string message = null)
        {
            if (!condition)
                ValralioTrace.Error("[{0}] - Assertion failed: {1}", nameof(Invariant), message ?? "(no message)");
        }
    }
}
