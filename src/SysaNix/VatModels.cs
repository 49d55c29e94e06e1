/*
 * Plain data holders for VAT: a default rate per category, and a change event recording an actor,
 * a kind, a target, a UTC time, and the before and after values as strings.
 */
using System;

namespace SysaNix
{
    public class VatCategoryDefault
    {
        public string Category { get; set; }
        public decimal Rate { get; set; }
    }

    public class VatChangeEvent
    {
        public string Id { get; set; }
        public DateTime Utc { get; set; }
        public string Actor { get; set; }
        public string Kind { get; set; }
        public string Target { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
    }
}
