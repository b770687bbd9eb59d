using System;

namespace lc4.Exceptions;

public class EmptyBoxIdException : Exception {
    /// <summary>
    /// Thrown when a box has no identifier and auto-generation is off.
    /// </summary>
    public EmptyBoxIdException() : base("BoxId is not set.") { }
}
