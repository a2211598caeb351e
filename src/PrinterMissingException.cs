using System;

namespace DorreVel.Kasa;

/// <summary>The chosen printer is not installed any more, for example after a network printer's
/// share disappeared. The job itself is neither printed nor reported failed.</summary>
sealed class PrinterMissingException : Exception
{
}
