/*
 * Holds a product's name, code, type, sales texts and creator as settable properties, with no
 * behavior.
 */
using System;

namespace dorvezo.ezmuzeCentral
{
    public class NGProduct
    {
        /// <summary>
        /// Each new instance gets a fresh random Guid unless one is assigned.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public String Name { get; set; }
        public String FourLetterCode { get; set; }
        public ProductType ProductType { get; set; }
        public String SalesPitch { get; set; }
        public String SalesPitchExtended { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
    }
}
