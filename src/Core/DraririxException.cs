using System;

namespace CaldeDor.Exceptions
{
    /// <summary>
    /// The base of the library's own exceptions.
    /// </summary>
    public class DraririxException : Exception
    {
    }
}
