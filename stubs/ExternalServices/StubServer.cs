// Stand-in for the outside services that can't be had here: AutoReg, VIS, the assessment
// repository, PayValue, payment normalisation, the integration service and webhook receivers.
// It answers the paths of AppConstants from the invoices of a JSON data file (setting
// InvoiceDataFile) and from what it was sent; every request it receives is kept in StubState.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ExternalServices;

public class StubInvoice
{
    public string InvoiceNo { get; set; }
    public decimal Amount { get; set; }
    public bool Paid { get; set; }
    public string PayerName { get; set; }
    public string PayerId { get; set; }
    public string PayerPhoneNo { get; set; }
    public string PayerAddress { get; set; }
    public JsonObject Vehicle { get; set; }
    public int? TransactionDetailsCount { get; set; }
    public JsonArray TransactionDetails { get; set; } = new();
    public JsonArray Items { get; set; } = new();
}

public class StubState
{
    public List<StubInvoice> Invoices { get; set; } = new();
    public List<string> VerifiedPaymentGuids { get; set; } = new();
    public ConcurrentDictionary<string, bool> Posted { get; } = new();
    public ConcurrentQueue<(string Path, string Body)> Received { get; } = new();

    public StubInvoice Find(string invoiceNo) => Invoices.FirstOrDefault(x => x.InvoiceNo == invoiceNo);

    public static StubState Load(string path) =>
        JsonSerializer.Deserialize<StubState>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web));
}

public record PaymentNotification(string Total, string Customer_id, string Hash);
public record VehicleDetails(string ReferenceNumber, string Registration_Number);
public record InvoiceQuery(string InvoiceNo);
public record NormalizedPayment(string InvoiceNo, decimal AmountPaid, string PaymentRefNumber);
public record PaymentNormalization(string PayerUtin, decimal PaymentAmount, string PaymentRefNumber);
public record VerifyQuery(string Guid);

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var state = StubState.Load(Path.Combine(AppContext.BaseDirectory, builder.Configuration["InvoiceDataFile"]));
        var passkey = builder.Configuration["AutoRegPasskey"];
        var visBearer = builder.Configuration["VISBearer"];
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            context.Request.EnableBuffering();
            using (var reader = new StreamReader(context.Request.Body, leaveOpen: true))
            {
                state.Received.Enqueue((context.Request.Path.Value, await reader.ReadToEndAsync()));
            }
            context.Request.Body.Position = 0;
            await next();
        });

        app.MapGet("/autoreg/invoice/{invoiceNo}/{stateCode}", (string invoiceNo, string stateCode) =>
        {
            var invoice = state.Find(invoiceNo);
            if (invoice == null)
            {
                return Results.NotFound(new { StatusMessage = "Invoice does not exist." });
            }
            var verification = invoice.Vehicle?.DeepClone().AsObject() ?? new JsonObject();
            verification["Status"] = !invoice.Paid;
            verification["StatusMessage"] = invoice.Paid ? "Invoice has been paid for." : "Invoice is open for payment.";
            verification["TransactionRefNo"] = invoice.InvoiceNo;
            verification["Amount"] = invoice.Amount;
            verification["PayerName"] = invoice.PayerName;
            verification["PayerPhoneNo"] = invoice.PayerPhoneNo;
            verification["PayerAddress"] = invoice.PayerAddress;
            verification["TransactionDetailsCount"] = invoice.TransactionDetailsCount ?? invoice.TransactionDetails.Count;
            verification["TransactionDetails"] = invoice.TransactionDetails.DeepClone();
            return Results.Ok(new JsonObject { ["customerVerification"] = verification });
        });

        app.MapPost("/autoreg/payment-notification/{merchantCode}", (string merchantCode, PaymentNotification body) =>
        {
            var invoice = state.Find(body.Customer_id);
            var hashChecks = string.Equals(Sha512(body.Customer_id + passkey + body.Total), body.Hash, StringComparison.OrdinalIgnoreCase);
            if (invoice == null || invoice.Paid || !hashChecks)
            {
                var message = invoice == null ? "Invoice does not exist." : invoice.Paid ? "Invoice has already been paid for." : "Invalid hash.";
                return Results.Ok(new { statusCode = "1", message });
            }
            invoice.Paid = true;
            return Results.Ok(new { statusCode = "0", message = $"Payment of {body.Total} received for invoice {invoice.InvoiceNo}." });
        });

        app.MapPost("/vis/vehicle", (HttpRequest request, VehicleDetails body) =>
        {
            if (request.Headers.Authorization.ToString() != "Bearer " + Sha512(visBearer))
            {
                return Results.Unauthorized();
            }
            if (string.IsNullOrWhiteSpace(body.Registration_Number))
            {
                return Results.Ok(new { status = false, message = "Registration number is required." });
            }
            return state.Posted.TryAdd("vis|" + body.ReferenceNumber, true)
                ? Results.Ok(new { status = true, message = "Transaction Posted Successfully" })
                : Results.Ok(new { status = false, message = "Transaction already Posted" });
        });

        app.MapPost("/vis/validate-invoice", (InvoiceQuery body) =>
        {
            var invoice = state.Find(body.InvoiceNo);
            return invoice == null
                ? Results.NotFound(new { succeeded = false, statusCode = 404, message = "Invoice does not exist." })
                : Results.Ok(new { succeeded = true, statusCode = 200, message = "Invoice found.", data = new { invoice.InvoiceNo, AmountPaid = invoice.Amount } });
        });

        app.MapPost("/repository/normalization", (NormalizedPayment body) =>
        {
            var invoice = state.Find(body.InvoiceNo);
            return invoice == null
                ? Refused("Invoice does not exist.")
                : Results.Ok(new
                {
                    succeeded = true,
                    message = $"Invoice {invoice.InvoiceNo} has {invoice.Items.Count} item(s).",
                    data = new { invoice.PayerName, invoice.PayerId, Address = invoice.PayerAddress, normalizedPaymentDetailsResponse = invoice.Items }
                });
        });

        IResult RecordPayment(string service, NormalizedPayment body)
        {
            // A payment is recorded against an invoice or against one of its items' payment codes.
            var invoice = state.Find(body.InvoiceNo) ?? state.Invoices.FirstOrDefault(x => x.Items.Any(i => (string)i["itemPaymentCode"] == body.InvoiceNo));
            if (invoice == null)
            {
                return Refused("Invoice does not exist.");
            }
            if (body.AmountPaid <= 0)
            {
                return Refused("Amount paid must be greater than zero.");
            }
            return state.Posted.TryAdd(service + "|" + body.PaymentRefNumber, true)
                ? Results.Ok(new { succeeded = true, message = $"Payment {body.PaymentRefNumber} recorded for invoice {invoice.InvoiceNo}." })
                : Refused("Payment already recorded.");
        }

        app.MapPost("/repository/invoice-payment", (NormalizedPayment body) => RecordPayment("repository", body));
        app.MapPost("/payvalue/normalization", (NormalizedPayment body) => RecordPayment("payvalue", body));

        app.MapPost("/payment-normalization", (PaymentNormalization body) =>
            string.IsNullOrWhiteSpace(body.PayerUtin) ? Refused("Payer UTIN is required.")
            : body.PaymentAmount <= 0 ? Refused("Payment amount must be greater than zero.")
            : state.Posted.TryAdd("normalization|" + body.PaymentRefNumber, true) ? Results.Ok(new { succeeded = true, message = $"Payment {body.PaymentRefNumber} normalized." })
            : Refused("Payment already normalized."));

        app.MapPost("/integration/verify-payment", (VerifyQuery body) =>
            state.VerifiedPaymentGuids.Contains(body.Guid)
                ? Results.Ok(new { guid = body.Guid, verified = true })
                : Results.NotFound(new { guid = body.Guid, verified = false }));

        app.MapPost("/webhook/{endPoint}", (string endPoint) => Results.Ok(new { received = true, endPoint }));

        return app;
    }

    private static IResult Refused(string message) => Results.Ok(new { succeeded = false, message });

    private static string Sha512(string value) =>
        Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
