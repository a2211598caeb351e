/*
 * Update states: none, normal, or forced.
 */
namespace DorreVel.Kasa {
    internal enum UpdateKind { None, Normal, Forced }
}
