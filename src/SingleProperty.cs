/*
 * One stored value with its timestamp, partition and variable name.
 */
using System;

namespace MiniWebService
{
    public class SingleProperty
    {
        public String value { get; set; }
        public DateTime date { get; set; }
        public String partition { get; set; }
        public String variable { get; set; }
    }
}
