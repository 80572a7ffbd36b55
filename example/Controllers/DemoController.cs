using ELROLIN.AspNetCore.Mvc.Attrs;
using ELROLIN.AspNetCore.Mvc.Example.Models;
using ELROLIN.AspNetCore.Mvc.Extensions;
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
        private static long _runCount;
        private readonly IConfiguration _configuration;

        public DemoController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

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

        /// <summary>
        /// 下单：数量不大于0时返回失败结果
        /// </summary>
        [HttpPost("orders")]
        public IActionResult CreateOrder(OrderModel order)
        {
            if (order.Quantity <= 0)
            {
                var failed = new CallResult { Code = EnumStateCode.data_state_apply_error, Message = "数量必须大于0" };
                return new JsonResult(failed);
            }

            var orderNo = Interlocked.Increment(ref _runCount);
            return new JsonResult(CallResult.Ok(new { orderNo, order.ProductId, order.Quantity }, "下单成功"));
        }

        /// <summary>
        /// 询价：不做防抖动检查，每次都执行
        /// </summary>
        [NoAntiShake]
        [HttpPost("quotes")]
        public IActionResult CreateQuote(OrderModel order)
        {
            var quoteNo = Interlocked.Increment(ref _runCount);
            return new JsonResult(CallResult.Ok(new { quoteNo, order.ProductId, order.Quantity }, "询价成功"));
        }

        /// <summary>
        /// 报表：超过31天的查询在数据库中超时
        /// </summary>
        [HttpGet("report")]
        public IActionResult Report(int days)
        {
            return LoadReport(days);
        }

        /// <summary>
        /// 报表（POST 查询）
        /// </summary>
        [HttpPost("report")]
        public IActionResult QueryReport(ReportQueryModel query)
        {
            return LoadReport(query.Days);
        }

        private IActionResult LoadReport(int days)
        {
            if (days > 31)
            {
                throw new InvalidOperationException("报表查询失败", new TimeoutException("数据库执行超时"));
            }

            return new JsonResult(CallResult.Ok(new { days }, "查询成功"));
        }

        /// <summary>
        /// 当前客户ID
        /// </summary>
        [HttpGet("customer")]
        public IActionResult Customer()
        {
            var customerId = HttpContext.CurrentCustomerId();
            return new JsonResult(CallResult.Ok(new { customerId, name = HttpContext.CustomerIdName() }, "查询成功"));
        }

        /// <summary>
        /// 当前商城用户及权益授权码
        /// </summary>
        [HttpGet("mall-user")]
        public IActionResult MallUser()
        {
            var user = HttpContext.CurrentMallUser();
            var bizAuthCode = HttpContext.GetBizAuthCode();
            return new JsonResult(CallResult.Ok(new { user.UserId, user.StoreId, bizAuthCode }, "查询成功"));
        }

        /// <summary>
        /// 经服务网关登录
        /// </summary>
        [HttpPost("login")]
        public async Task<IActionResult> Login(LoginModel login)
        {
            var result = await this.LoginAsync(_configuration, login.OrgId, login.UserName, login.Password, login.StoreId);
            return new JsonResult(CallResult.Ok(new { token = result.Item1.Data, user = result.Item2 }, result.Item1.Message));
        }

        /// <summary>
        /// 经服务网关运维登录
        /// </summary>
        [HttpPost("operation-login")]
        public async Task<IActionResult> OperationLogin(LoginModel login)
        {
            var result = await this.OperationLoginAsync(_configuration, login.OrgId, login.UserName, login.Password,
                login.StoreId);
            return new JsonResult(CallResult.Ok(new { token = result.Item1.Data, user = result.Item2 }, result.Item1.Message));
        }

        /// <summary>
        /// 当前登录用户
        /// </summary>
        [HttpGet("me")]
        public IActionResult Me()
        {
            return new JsonResult(CallResult.Ok(this.CurrentUser(), "查询成功"));
        }

        /// <summary>
        /// 当前运维用户
        /// </summary>
        [HttpGet("operation-me")]
        public IActionResult OperationMe()
        {
            return new JsonResult(CallResult.Ok(HttpContext.CurrentOperationUser(), "查询成功"));
        }

        /// <summary>
        /// 微信开放平台登录地址
        /// </summary>
        [HttpGet("wx-login-url")]
        public async Task<IActionResult> WxLoginUrl(string callbackUrl)
        {
            return new JsonResult(await this.GetWxOpenLoginUrlAsync(_configuration, callbackUrl));
        }

        /// <summary>
        /// 微信开放平台登录完成
        /// </summary>
        [HttpGet("wx-login")]
        public async Task<IActionResult> WxLogin(string code, string state)
        {
            var result = await this.WxOpenLoginAsync(_configuration, code, state);
            return new JsonResult(CallResult.Ok(new { bind = result.Item1.Data, user = result.Item2 }, result.Item1.Message));
        }
    }
}
