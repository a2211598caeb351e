namespace DorreVel.Kasa {
    // How one bill was handled, so the dashboard can tell "waiting" apart from
    // "was printed but did not come out".
    internal enum PrintOutcome {
        Printed,
        Unavailable,
        /// <summary>
        /// Printing was attempted and did not come out.
        /// </summary>
        Failed
    }
}
