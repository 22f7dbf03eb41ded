// Stand-in for the coupon server, which can't be had here: an ASP.NET Core minimal API that keeps
// its tokens and coupons in memory and answers the routes that ClientCouponService calls.
// dotnet run --project stubs/CouponServer -- --urls http://127.0.0.1:5080 --campaigns campaigns.json
using Plugin.App.Enums;
using Plugin.App.Models.Client;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.Create(args);
var campaigns = JsonSerializer.Deserialize<List<MarketingCampaign>>(File.ReadAllText(app.Configuration["campaigns"]), JsonSerializerOptions.Web);
var tokens = new HashSet<string>();
var coupons = new Dictionary<Guid, Coupon>();
var lastNumber = 0;

// Every route but the sign-in answers 401 without a token that this server issued.
app.Use(async (context, next) => {
	var token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
	bool known;
	lock(tokens)
		known = tokens.Contains(token);
	if(known || context.Request.Path == "/api/v1/terminals/auth")
		await next();
	else
		context.Response.StatusCode = 401;
});

app.MapPost("/api/v1/terminals/auth", (AuthRequest request) => {
	var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
	lock(tokens)
		tokens.Add(token);
	return new AuthResponse { Token = token, ExpiresIn = app.Configuration.GetValue("expires-in", 3600) };
});

app.MapPost("/api/v2/coupons", (CreateCouponRequest request) => {
	lock(coupons) {
		var coupon = new Coupon {
			Id = Guid.NewGuid(), Number = (++lastNumber).ToString("D8"), Status = CouponStatus.Issued, IsActive = true,
			IssuedTerminalId = request.IssuedTerminalId, MarketingCampaignId = request.MarketingCampaignId,
			Amount = request.Amount, Balance = request.Amount
		};
		coupons[coupon.Id] = coupon;
		return coupon;
	}
});

app.MapGet("/api/v2/coupons", (string number) => {
	lock(coupons) {
		var coupon = coupons.Values.FirstOrDefault(c => c.Number == number);
		return coupon == null ? Results.NotFound($"No coupon numbered {number}") : Results.Ok(coupon);
	}
});

app.MapPut("/api/v2/coupons/{id:guid}", (Guid id, List<UpdateCouponRequest> request) => Change(id, coupon => {
	var sum = request.Sum(r => r.Amount);
	if(sum > coupon.Balance)
		return Results.BadRequest($"{sum} is more than the balance {coupon.Balance}");
	coupon.Balance -= sum;
	coupon.Status = coupon.Balance == 0 ? CouponStatus.Redeemed : CouponStatus.PartiallyRedeemed;
	return Results.Ok(coupon);
}));

app.MapPost("/api/v2/coupons/refund/{id:guid}", (Guid id, List<RefundCouponRequest> request) => Change(id, coupon => {
	coupon.Balance = Math.Min(coupon.Amount, coupon.Balance + request.Sum(r => r.Amount));
	coupon.Status = coupon.Balance == coupon.Amount ? CouponStatus.Issued : CouponStatus.PartiallyRedeemed;
	return Results.Ok(coupon);
}));

app.MapPost("/api/v2/coupons/list/plugin", (PaginationRequest<CouponFilters> request) => {
	lock(coupons)
		return Page(coupons.Values.Where(c => c.IsActive == request.Filter.IsActive && (request.Filter.Status?.Contains(c.Status) ?? true)), request);
});

app.MapPost("/api/v1/MarketingCampaigns/list", (PaginationRequest<MarketingCampaignFilters> request) =>
	Page(campaigns.Where(c => c.IsActive == request.Filter.IsActive), request));

app.Run();

IResult Change(Guid id, Func<Coupon, IResult> change) {
	lock(coupons)
		return coupons.TryGetValue(id, out var coupon) ? change(coupon) : Results.NotFound($"No coupon {id}");
}

static PaginationResponse<T> Page<T, TFilter>(IEnumerable<T> items, PaginationRequest<TFilter> request) =>
	new() { Items = items.Skip((request.Page - 1) * request.PerPage).Take(request.PerPage).ToList() };
