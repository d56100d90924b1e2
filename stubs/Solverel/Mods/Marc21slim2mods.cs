namespace Solverel.Mods
{
    /// <summary>
    /// Stand-in for the compiled MARC21-to-MODS stylesheet, which can't be had here. The class only
    /// names the stylesheet Marc21slim2mods.xsl embedded beside it, a small mapping of the main fields.
    /// </summary>
    public class Marc21slim2mods
    {
    }
}
