/*
 * Request shape for a grid query on T: an Entity instance, page and page size, two sort strings,
 * and filters, each naming a field, operator and string value.
 */
namespace WellaTec.Web.Models.Request
{
    public class GridRequest<T>
    {
        public T Entity { get; set; }
        public int Page { get; set; }
        public int PerPage { get; set; }
        public string Sort { get; set; }
        public string SortField { get; set; }
        public List<GridFilter> Filters { get; set; }
    }

    public class GridFilter
    {
        public string Field { get; set; }
        public FilterOperator Operator { get; set; }
        public string Value { get; set; }
    }
}
