namespace WellaTec.Web.Models.Request
{
    /// <summary>
    /// How a GridFilter compares its Field with its Value.
    /// </summary>
    public enum FilterOperator
    {
    }
}
