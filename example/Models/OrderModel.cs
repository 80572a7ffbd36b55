namespace ELROLIN.AspNetCore.Mvc.Example.Models
{
    /// <summary>
    /// 下单参数
    /// </summary>
    public class OrderModel
    {
        public long ProductId { get; set; }
        public int Quantity { get; set; }
    }
}
