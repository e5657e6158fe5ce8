/*
 * Groups a named package's id, author, machine id and assigned license with its raw bytes in Blob;
 * it holds data only.
 */
using System;

namespace dorvezo.ezmuzeCentral
{
    public class ChannelPackageContainer
    {
        public Guid Id { get; set; }
        public String PackageName { get; set; }
        public Guid AuthorId { get; set; }
        public String AuthorName { get; set; }
        public Guid Machine { get; set; }
        public LicenseAssigned License { get; set; }
        public Byte[] Blob { get; set; }
    }
}
