// Local stand-in (part of stubs/server): the subscription purchase calls of src/Melvalin's settings
// window. There is no payment provider here, so nothing is ever paid: the payment type asks for a
// coupon, no coupon code is accepted, no payment page exists and the last payment stays pending.
static class PaymentEndpoints
{
	public static void MapPayment(this WebApplication app)
	{
		app.MapGet("/billing/payment/type", (string? userId) =>
			Results.Json(new { coupon = true, message = "Введите код купона" }));
		app.MapPost("/billing/payment/coupon", (CouponBody body) => Results.Json(false));
		app.MapGet("/billing/payment/link", (string userId) => Results.Text(string.Empty));
		app.MapGet("/billing/payment/last_status", (string userId) => Results.Json(new { status = "pending" }));
	}
}

record CouponBody(string? UserId, string? Coupon);
