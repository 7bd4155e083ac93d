/*
 * Holds a process-wide, settable list of key/value pairs that any code can share through one
 * static property.
 */
using System.Collections.Generic;

namespace GSuiteAPI
{
    public static class SessionGsuite
    {
        public static List<Item> Credentials { get; set; }
    }

    public class Item
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
