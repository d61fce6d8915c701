namespace RENLAREL.ClaML
{
    /// <summary>
    /// Says whether ClaML modifiers are skipped or only the non-optional ones are processed.
    /// </summary>
    public enum ProcessModifiersEnum
    {
        DontProcess,
        NonOptionalOnly, // only process modifiers that are defined as NonOptional in a subclass of the Modifier Classkind
    }
}
