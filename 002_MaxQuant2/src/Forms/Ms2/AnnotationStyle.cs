namespace MaxQuant2.Forms.Ms2
{
    /// <summary>
    /// Which annotations of a peak are shown: those of the regular provider, of the expert
    /// provider or of both.
    /// </summary>
    public enum AnnotationStyle
    {
        regular,
        expert,
        regularPlusExpert
    }
}
