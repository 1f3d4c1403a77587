/*
 * Holds one product row and one page of product statistics read from JSON, with From copying each
 * field out of a token through the J helpers and the page class collecting such rows alongside its
 * paging counts.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalriBex.Catering {
internal sealed class ProductStockRow {
    public long Id;
    public string ProductId = "";
    public string Name = "";
    public string Price = "0";
    public int Vendibility;
    public int SiteSwitch = 1;
    public string Image = "";
    public string Unit = "pcs";
    public long CategoryId;         // flid
    public int OnlineType;

    /// <summary>
    /// Any SiteSwitch value other than 1 counts as sold out.
    /// </summary>
    public bool SoldOut { get { return SiteSwitch != 1; } }
    /// <summary>
    /// Only online_type 1 or 2 counts as weighted.
    /// </summary>
    public bool Weighted { get { return OnlineType == 1 || OnlineType == 2; } }

    public static ProductStockRow From(JToken t) {
        var p = new ProductStockRow();
        p.Id = J.Long(t, "id");
        p.ProductId = J.Str(t, "product_id");
        p.Name = J.Str(t, "cpname", "name");
        p.Price = J.Str(t, "price");
        p.Vendibility = J.Int(t, "vendibility");
        p.SiteSwitch = J.Int(t, "siteswitch");
        p.Image = J.Str(t, "image", "thumbnail");
        // A nonzero category_id is used; otherwise flid is read instead.
        p.CategoryId = J.Long(t, "category_id") != 0 ? J.Long(t, "category_id") : J.Long(t, "flid");
        p.OnlineType = J.Int(t, "online_type");
        // Unit is overwritten from the token, so the "pcs" default holds only for rows built
        // without From.
        p.Unit = J.Str(t, "unit");
        return p;
    }
}

internal sealed class ProductStatisticsPage {
    public int TotalCount;
    public readonly List<ProductStockRow> Rows = new List<ProductStockRow>();
    public int Page = 1, TotalPage = 1;
}

}
