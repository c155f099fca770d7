// Stand-in for the QUASANIX loyalty service: token, calculate, food-bonus and bill/cancel, as the plug-in calls them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public static class QuasanixServer
{
    public const string ClientId = "iiko.integration.service";
    private const decimal AccrualRate = 0.05m;

    // Starts the service on http://127.0.0.1:port with the guests of the file (guests.json beside the app when null).
    public static WebApplication Start(int port, string clientSecret, string guestsFile = null)
    {
        var guests = JsonSerializer.Deserialize<List<Guest>>(
            File.ReadAllText(guestsFile ?? Path.Combine(AppContext.BaseDirectory, "guests.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var balances = guests.ToDictionary(g => g.UserId, g => g.Balance);
        var applied = new Dictionary<Guid, Change>();
        var gate = new object();
        // Derived from the client and its secret, so a token stays valid across a restart.
        var token = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(clientSecret), Encoding.UTF8.GetBytes(ClientId)));

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path != "/identityserver/connect/token" && ctx.Request.Headers.Authorization != "Bearer " + token)
            {
                Console.WriteLine($"{ctx.Request.Path}: refused, no valid token (401)");
                ctx.Response.StatusCode = 401;
                return;
            }
            await next(ctx);
        });

        app.MapPost("/identityserver/connect/token", async (HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : FormCollection.Empty;
            if (form["grant_type"] != "client_credentials")
                return Refuse("token: refused, grant type", "unsupported_grant_type");
            if (form["client_id"] != ClientId || form["client_secret"] != clientSecret)
                return Refuse("token: refused, client or secret", "invalid_client");
            Console.WriteLine("token: issued");
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });

        app.MapPost("/loyaltyservice/v1/api/loyalty/calculate", (CalculateBody b) =>
        {
            lock (gate)
            {
                if (!balances.TryGetValue(b.UserId, out var balance))
                    return Unknown($"calculate {b.UserId}: unknown guest", "unknown guest");
                var sum = b.Products?.Sum(p => p.Price) ?? 0;
                var redeem = (int)Math.Min(balance, Math.Floor(sum));
                var accrue = Accrual(sum, redeem);
                Console.WriteLine($"calculate {b.UserId}: sum {sum}, redeem up to {redeem}, accrue {accrue} => balance {balance}");
                return Results.Ok(new { totalRedeemBonuses = redeem, totalAccrueBonuses = accrue });
            }
        });

        app.MapPost("/tngintegrationservice/v1/api/loyalty/food-bonus", (FoodBonusBody b) =>
        {
            lock (gate)
            {
                if (!balances.TryGetValue(b.UserId, out var balance))
                    return Unknown($"food-bonus {b.UserId}: unknown guest", "unknown guest");
                if (applied.ContainsKey(b.Reference))
                {
                    Console.WriteLine($"food-bonus {b.UserId}: reference {b.Reference} already applied => balance {balance}");
                    return Results.Ok(true);
                }
                if (b.RedeemBonuses < 0 || b.RedeemBonuses > balance)
                    return Refuse($"food-bonus {b.UserId}: refused, redeem {b.RedeemBonuses} => balance {balance}", "redeemBonuses must be from 0 to the balance");
                var accrue = Accrual(b.Price, b.RedeemBonuses);
                balances[b.UserId] = balance += accrue - b.RedeemBonuses;
                applied[b.Reference] = new Change(b.UserId, b.RedeemBonuses, accrue);
                Console.WriteLine($"food-bonus {b.UserId}: -{b.RedeemBonuses} +{accrue} => balance {balance}");
                return Results.Ok(true);
            }
        });

        app.MapPost("/tngintegrationservice/v1/api/bill/cancel", (CancelBody b) =>
        {
            lock (gate)
            {
                if (!applied.Remove(b.Reference, out var c))
                    return Unknown($"cancel {b.Reference}: unknown reference", "unknown reference");
                var balance = balances[c.UserId] += c.Redeem - c.Accrue;
                Console.WriteLine($"cancel {b.Reference} of {c.UserId}: +{c.Redeem} -{c.Accrue} => balance {balance}");
                return Results.Ok(true);
            }
        });

        app.Start();
        Console.WriteLine($"QUASANIX stand-in on http://127.0.0.1:{port} with {balances.Count} guests");
        return app;
    }

    // What would be paid in money earns the fixed rate, in whole bonuses.
    private static int Accrual(decimal price, int redeem) => (int)Math.Max(0, Math.Floor(AccrualRate * (price - redeem)));

    private static IResult Refuse(string line, string error)
    {
        Console.WriteLine(line);
        return Results.BadRequest(new { error });
    }

    private static IResult Unknown(string line, string error)
    {
        Console.WriteLine(line);
        return Results.NotFound(new { error });
    }
}

internal record Guest(Guid UserId, int Balance);
internal record Product(string Type, decimal Price);
internal record CalculateBody(Guid UserId, List<Product> Products);
internal record FoodBonusBody(Guid UserId, decimal Price, int RedeemBonuses, Guid Reference);
internal record CancelBody(Guid Reference);
internal record Change(Guid UserId, int Redeem, int Accrue);
