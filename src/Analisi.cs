/*
 * Declares a four-member int enumeration with explicit values zero through three.
 */
namespace PuliziaPC {

    /// <summary>
    /// Explicit numbers keep each member's value fixed if members are reordered.
    /// </summary>
    internal enum Analisi : int {
        Residui             = 0,
        Duplicati           = 1,
        Grandi              = 2,
        Cache               = 3
    }
}
