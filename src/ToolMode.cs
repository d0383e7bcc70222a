namespace TracesDataFileConverter
{
    /// <summary>
    /// The view shown beside the side bar: converter, settings or log.
    /// </summary>
    public enum ToolMode
    {
        Converter,
        MethodEditor,
        LogViewer
    }
}
