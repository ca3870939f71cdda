// Stand-ins for the two outside services FenlaVik posts to, so the project runs and is tested on
// this machine; neither is the vendor's server.
// - Licence server stand-in (/api/license/validate, /api/license/consume): always refuses. It
//   grants no key and no credits, whatever it is sent.
// - Review service replacement (/api/reviews): refuses a rating outside 1..5 or an empty comment,
//   appends each accepted review as one JSON line to the file named by the Reviews:Path setting
//   (default: reviews.jsonl beside the program) and answers 201.
// Start: dotnet run --project stubs -- --urls http://127.0.0.1:5199
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var reviewsPath = app.Configuration["Reviews:Path"] ?? Path.Combine(AppContext.BaseDirectory, "reviews.jsonl");
var reviewsLock = new object();

app.MapPost("/api/license/validate", () => Results.Json(new { valid = false }));
app.MapPost("/api/license/consume", () =>
    Results.Json(new { success = false, reason = "This licence server stand-in grants no credits." }));

app.MapPost("/api/reviews", (Review review) =>
{
    if (review.Rating is < 1 or > 5)
        return Results.BadRequest(new { error = "Rating must be between 1 and 5" });
    if (string.IsNullOrWhiteSpace(review.Comment))
        return Results.BadRequest(new { error = "Comment is required" });

    lock (reviewsLock)
        File.AppendAllText(reviewsPath, JsonSerializer.Serialize(review, JsonSerializerOptions.Web) + "\n");
    return Results.Created();
});

app.Run();

/// <summary>
/// One review as ReviewClient posts it.
/// </summary>
record Review(string? LicenseKey, int Rating, string? Comment, string? Email);
