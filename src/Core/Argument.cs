/*
 * Throws the standard argument exceptions, naming the parameter. NotNullOrEmpty checks null first,
 * so null gives ArgumentNullException and "" gives ArgumentException, while whitespace passes.
 */
using System;

namespace CaldeDor.Ensure
{
    /// <summary>
    /// Guards for method arguments.
    /// </summary>
    public static class Argument
    {
        public static void NotNull(object value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }

        public static void NotNullOrEmpty(string value, string name)
        {
            NotNull(value, name);

            if (value.Length == 0)
                throw new ArgumentException("Value cannot be empty.", name);
        }
    }
}
