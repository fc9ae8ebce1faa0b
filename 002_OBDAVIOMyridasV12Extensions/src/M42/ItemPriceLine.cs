namespace OBDAVIO.Myridas.V12.Extensions.M42
{
    /// <summary>
    /// One price row of the Excel Work Sheet.
    /// </summary>
    public class ItemPriceLine
    {
        public int ExcelRowNumber = 0;
        public string ItemNumber = "";
        public string CurrencyID = "";
        public string PriceLevel = "";
        public string UOfM = "";
        public short PriceType = 0;
        public decimal ToQty = 0;
        public decimal Price = 0;
        public string BaseOnUOfM = "";
    }
}
