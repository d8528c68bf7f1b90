using System.Text.Json;
using DalleVan.Data;
using DalleVan.Services;
using Xunit;

namespace DalleVan.Tests;

public class FitnessTests
{
    static Dictionary<string, object?> Product(string json) =>
        FitMasters.Save("products", 0, JsonDocument.Parse(json).RootElement);

    [Fact]
    public void Master_row_is_saved_through_its_catalogue_columns()
    {
        TestData.FreshDb();
        var p = Product("""{"name":"Whey","category":"supplements","unit":"scoop","price":19.999,"active":true}""");
        Assert.Equal("Supplements", p["category"]);   // the option list's own spelling
        Assert.Equal(20.0, p["price"]);               // money rounded to two decimals
        Assert.Equal(true, p["active"]);
        Assert.Single(FitMasters.List("products"));
    }

    [Fact]
    public void Cash_shop_sale_counts_in_the_days_drawer()
    {
        TestData.FreshDb();
        var id = (long)Product("""{"name":"Water","category":"Drinks","unit":"bottle","price":40,"trackStock":false,"active":true}""")["id"]!;
        FitInventory.Sell(new FitSaleBody(null, "Walk-in", "Cash", "", 0, [new FitSaleLineBody(id, 3)]), "desk", false);
        var day = FitCollections.Day(DateTime.Now.ToString("yyyy-MM-dd"));
        Assert.Equal(120, day.Shop);
        Assert.Equal(120, day.CashShop);
        Assert.Equal(120, day.CashExpected);
    }
}
