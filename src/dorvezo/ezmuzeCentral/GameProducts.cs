/*
 * Declares product kinds and a flags enum of licence traits, each on its own bit so they can
 * combine.
 */
using Microsoft.Xna.Framework.Graphics;
using System;

namespace dorvezo.ezmuzeCentral
{
    public enum ProductType
    {
        Product,
        LoopPack,
        Machine
    }
    [Flags]
    public enum LicenseAssigned
    {
        Free = 1 << 0,
        Paid = 1 << 1,
        HasDemo = 1 << 2,
        CanBeRented = 1 << 3
    }
}
