/*
 * Holds the auth-code header name, which RequestResponseLog masks when logging.
 */
namespace ELROLIN.AspNetCore.Mvc.Models
{
    public class RequestHeaderDefines
    {
        public const string AUTH_CODE_HEADER = "BL-AUTH-CODE";
    }
}
