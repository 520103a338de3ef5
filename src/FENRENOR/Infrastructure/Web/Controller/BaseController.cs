using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace FENRENOR.Infrastructure.Web.Controller
{
    /// <summary>
    /// Base Controller that all backend controller classes should extend.
    /// Provides secured access.
    /// </summary>
    [Route("api/v1/[controller]")]
    [Produces("application/json")]
    [Consumes("application/json")]
    [ApiController]
    [Authorize]
    public class BaseController : ControllerBase
    {
        /// <summary>
        /// Every route under this base is api/v1/{controller}, JSON only, and requires an
        /// authenticated user unless an action opts out.
        /// </summary>
        public BaseController()
        {
        }
    }
}
