namespace Dravilor.Workspace
{
    /// <summary>
    /// CSV data type enum.
    /// </summary>
    public enum CsvDataType
    {
        /// <summary>
        /// String has value zero, so an unset CsvDataType defaults to String.
        /// </summary>
        String,
        Number,
        Date
    };
}
