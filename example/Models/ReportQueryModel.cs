namespace ELROLIN.AspNetCore.Mvc.Example.Models
{
    /// <summary>
    /// 报表查询参数
    /// </summary>
    public class ReportQueryModel
    {
        public int Days { get; set; }
    }
}
