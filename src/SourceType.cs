namespace TracesDataFileConverter
{
    /// <summary>
    /// The kind of a dropped file, told by its extension and, for .txt, by its content.
    /// </summary>
    public enum SourceType
    {
        Unknown,
        ShimadzuLcd,
        ShimadzuQgd,
        ShimadzuText,
        mzWiff,
        ThermoRaw,
        GCMS_MU_convert,
        TRC_Definition,
        mzML
    }
}
