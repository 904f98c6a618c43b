namespace IxvoTec.LocaterFix
{
    /// <summary>
    /// Selects a glyph in ExtendedMarkerGlyphs.Draw; unmatched values draw nothing.
    /// Order gives each glyph its numeric value; the name also appears in texture and sprite names.
    /// </summary>
    internal enum ExtraMarkerKind
    {
        Page,
        AncientTomb,
        Compulsion,
        Dread,
        Death,
        Catastrophe,
        ConceptAccept,
        ConceptReroll,
        GoldAltar,
        CleansingPool,
        Portal,
        PeaceFlower,
        WakeTarget,
        WakeStop,
        VoidCell
    }
}
