// A plain stand-in for the service gateway's sign-in endpoints (a sign-in service is not rebuilt
// here). Users come from appsettings.json; a session is written to Redis at u-login:{sid}, where the
// library reads it, and the token is signed with the key the example host validates with.
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using CSRedis;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var config = app.Configuration;
var redis = new CSRedisClient(config.GetConnectionString("Redis"));
var users = config.GetSection("Users").Get<List<GatewayUser>>();
var lifetime = config.GetValue<int>("Jwt:LifetimeSeconds");
var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["Jwt:SigningKey"]));
var states = new ConcurrentDictionary<string, bool>();

object Fail(string message) => new { success = false, code = 1001, message };

// Opens a session for the user and returns its token.
object OpenSession(GatewayUser user, int? storeId, int clientType)
{
    var sid = Guid.NewGuid().ToString("N");
    var payload = new JwtPayload
    {
        { ClaimTypes.Sid, sid },
        { ClaimTypes.GroupSid, user.CustomerId },
        { "exp", EpochTime.GetIntDate(DateTime.UtcNow.AddSeconds(lifetime)) }
    };
    var header = new JwtHeader(new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
    var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(header, payload));
    redis.Set($"u-login:{sid}", new
    {
        Sid = sid,
        ClientType = clientType,
        user.UserId,
        user.UserName,
        LoginAccount = user.UserName,
        StoreId = storeId,
        OrgId = user.CustomerId,
        Token = token,
        user.LimitUseQty
    }, lifetime);
    return new { access_token = token, expires_in = lifetime };
}

app.MapPost("auth/login", (LoginRequest request, HttpContext context) =>
{
    var customerId = context.Request.Headers["BRIVELIN-CUSTOMER-ID"].ToString();
    var user = users.FirstOrDefault(u => string.Equals(u.CustomerId, customerId, StringComparison.OrdinalIgnoreCase) &&
                                         u.UserName == request.UserName);
    if (user == null || user.Password != request.Password)
    {
        return Results.Ok(Fail("用户名或密码错误"));
    }

    return Results.Ok(new { success = true, message = "登录成功", data = OpenSession(user, request.Store_Id, request.ClientType) });
});

app.MapPost("auth/wxopen/login/init", (WxInitRequest request) =>
{
    var state = Guid.NewGuid().ToString("N");
    states[state] = true;
    var url = $"{config["WxOpen:AuthorizeUrl"]}?redirect_uri={Uri.EscapeDataString(request.CallbackUrl)}&state={state}";
    return Results.Ok(new { success = true, data = new { url, state } });
});

app.MapPost("auth/wxopen/login/complete", (WxCompleteRequest request) =>
{
    if (request.State == null || !states.TryRemove(request.State, out _))
    {
        return Results.Ok(Fail("state无效"));
    }

    var user = users.FirstOrDefault(u => u.WxCode != null && u.WxCode == request.Code);
    if (user == null)
    {
        return Results.Ok(new { success = true, data = new { is_bind = false } });
    }

    return Results.Ok(new { success = true, data = new { is_bind = true, token = OpenSession(user, null, 0) } });
});

app.Run();

/// <summary>
/// A configured user: LimitUseQty and WxCode (the WeChat code bound to the user) are optional.
/// </summary>
class GatewayUser
{
    public string CustomerId { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public long UserId { get; set; }
    public int LimitUseQty { get; set; }
    public string WxCode { get; set; }
}

record LoginRequest(string UserName, string Password, int? Store_Id, int ClientType);
record WxInitRequest(string CallbackUrl);
record WxCompleteRequest(string Code, string State);
