/*
 * Registers the shop, stock, purchasing and equipment-service endpoints and forwards each to
 * FitInventory, except for printing and settings loading. Routes are split across five groups:
 * read for listings, cash for sales and the shop report, payroll for purchases and supplier dues,
 * desk for logging equipment service, and setup for voids, deletions, stock adjustments and
 * settings. Handlers that record an action pass the current user from User(ctx). Every handler
 * returns a 200 response, either JSON or, for sale printing, HTML.
 */
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DalleVan.Web;

public static partial class FitnessApi
{
    static void MapShop(RouteGroupBuilder read, RouteGroupBuilder desk, RouteGroupBuilder cash, RouteGroupBuilder setup, RouteGroupBuilder payroll)
    {
        read.MapGet("/products", () => Results.Ok(FitInventory.Products()));
        read.MapGet("/products/{id:long}/moves", (long id) => Results.Ok(FitInventory.Moves(id)));
        read.MapGet("/shop-settings", () => Results.Ok(FitShopSettings.Load()));
        read.MapGet("/equipment", () => Results.Ok(FitInventory.Equipment()));
        // equipmentId is an optional query value that is passed through to FitInventory.Services,
        // even when it is absent.
        read.MapGet("/equipment-services", (long? equipmentId) => Results.Ok(FitInventory.Services(equipmentId)));
        cash.MapGet("/sales", (string from, string to, long? memberId) => Results.Ok(FitInventory.Sales(from, to, memberId)));
        // Loads the sale first, renders it with FitPrint.Sale, and returns the markup through Html
        // rather than as JSON.
        cash.MapGet("/sales/{id:long}/print", (long id) => Html(FitPrint.Sale(FitInventory.Sale(id))));
        // CanGiveSpecial(ctx.User) is computed per request and passed with the sale body, so Sell
        // knows whether this caller may apply special terms.
        cash.MapPost("/sales", (FitSaleBody b, HttpContext ctx) => Results.Ok(FitInventory.Sell(b, User(ctx), CanGiveSpecial(ctx.User))));
        cash.MapGet("/shop-report", (string from, string to) => Results.Ok(FitInventory.Report(from, to)));
        // Voiding a sale is on the setup group with a reason, while selling is on cash.
        setup.MapPost("/sales/{id:long}/void", (long id, ReasonBody b, HttpContext ctx) => Results.Ok(FitInventory.VoidSale(id, b.Reason, User(ctx))));
        // Purchase listing, buying, supplier payment and dues are all on the payroll group;
        // voiding a purchase and deleting a supplier payment are on setup.
        payroll.MapGet("/purchases", (string from, string to, long? supplierId) => Results.Ok(FitInventory.Purchases(from, to, supplierId)));
        payroll.MapPost("/purchases", (FitPurchaseBody b, HttpContext ctx) => Results.Ok(FitInventory.Buy(b, User(ctx))));
        payroll.MapPost("/purchases/{id:long}/pay", (long id, FitSupplierPayBody b, HttpContext ctx) => Results.Ok(FitInventory.PaySupplier(id, b, User(ctx))));
        payroll.MapGet("/supplier-dues", () => Results.Ok(FitInventory.SupplierDues()));
        setup.MapPost("/purchases/{id:long}/void", (long id, ReasonBody b, HttpContext ctx) => Results.Ok(FitInventory.VoidPurchase(id, b.Reason, User(ctx))));
        setup.MapDelete("/supplier-payments/{id:long}", (long id) => Results.Ok(FitInventory.DeletePayment(id)));
        setup.MapPost("/products/{id:long}/adjust", (long id, FitAdjustBody b, HttpContext ctx) => Results.Ok(FitInventory.Adjust(id, b, User(ctx))));
        setup.MapPut("/shop-settings", (FitShopSettings s) => Results.Ok(FitInventory.SaveSettings(s)));
        // Service entries are logged from desk but deleted only through setup.
        desk.MapPost("/equipment/{id:long}/services", (long id, FitServiceBody b, HttpContext ctx) => Results.Ok(FitInventory.LogService(id, b, User(ctx))));
        setup.MapDelete("/equipment-services/{id:long}", (long id) =>
        {
            FitInventory.DeleteService(id);
            // DeleteService returns nothing, so the response echoes the requested id.
            return Results.Ok(new { id });
        });
    }
}
