/*
 * Marks a material text's product forms as bit flags, each a distinct power of two, so a record
 * naming several forms combines them with bitwise OR; SteelForm instead holds one shape.
 */
using System;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>Product forms a material text names; a record may name several.</summary>
    [Flags]
    public enum ProductForm
    {
        /// <summary>
        /// Zero means no form was named; HasFlag(None) is true for every value, so test a form by
        /// its own bit.
        /// </summary>
        None = 0,
        Sandwich = 1 << 0,
        Facade = 1 << 1,
        Door = 1 << 2,
        Window = 1 << 3,
        Pile = 1 << 4,
        Pipe = 1 << 5,
        PrecastElement = 1 << 6,
        Balcony = 1 << 7,
        RoofTile = 1 << 8,
        Paving = 1 << 9,
        Rebar = 1 << 10,
        Block = 1 << 11,
        Board = 1 << 12,
        Sheet = 1 << 13,
        Membrane = 1 << 14,
        LooseFill = 1 << 15,
        Mortar = 1 << 16,
        Aggregate = 1 << 17,
        CastInPlace = 1 << 18,
        Stainless = 1 << 19,
        Profile = 1 << 20,
        Beam = 1 << 21
    }

    /// <summary>Steel product shape a text names.</summary>
    public enum SteelForm
    {
        None,
        Section,
        Hollow,
        Plate
    }
}
