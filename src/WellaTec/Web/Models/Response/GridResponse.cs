/*
 * Response envelope for grid queries: success flag and message and status strings around a payload
 * of T rows, total count and an untyped extra object.
 */
namespace WellaTec.Web.Models.Response
{
    public class GridResponse<T> 
    {
        public Payload<T> Payload { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Status { get; set; }
        public string StatusCode { get; set; }
    }

    public class Payload<T> 
    {
        public List<T> GridData { get; set; }
        public int TotalCount { get; set; }

        public object Other { get; set; }
    }
}
