namespace Dravilor.Workspace.DBCore
{
    /// <summary>
    /// SQL condition enum.
    /// </summary>
    public enum DatabaseQueryCondition
    {
        /// <summary>
        /// Equal has value zero, so an unset condition defaults to Equal.
        /// </summary>
        Equal,
        Less,
        LessOrEqual,
        Greater,
        GreaterOrEqual,
        Like
    }
}
