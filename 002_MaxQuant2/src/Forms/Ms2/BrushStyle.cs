namespace MaxQuant2.Forms.Ms2
{
    /// <summary>
    /// How annotations are coloured: one colour for each ion type and hit, or a colour along a
    /// strip by how far the peak deviates.
    /// </summary>
    public enum BrushStyle
    {
        Solid,
        Gradient
    }
}
