using ELROLIN.Core.Domain;
using ELROLIN.Core.Exceptions;
using Microsoft.AspNetCore.Mvc;

namespace ELROLIN.AspNetCore.Mvc.Example.Controllers
{
    /// <summary>
    /// 调用库的示例接口
    /// </summary>
    [ApiController]
    [Route("api/demo")]
    public class DemoController : ControllerBase
    {
        /// <summary>
        /// 按查询参数抛出业务异常
        /// </summary>
        [HttpGet("error")]
        public IActionResult Error(string message, EnumStateCode code = EnumStateCode.data_state_apply_error,
            int status = 400)
        {
            throw new ELROLINException(message, code, status);
        }

        /// <summary>
        /// 抛出未知异常
        /// </summary>
        [HttpGet("crash")]
        public IActionResult Crash()
        {
            throw new InvalidOperationException("unexpected failure");
        }
    }
}
