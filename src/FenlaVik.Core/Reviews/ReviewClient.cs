/*
 * Validates a 1–5 rating and a comment, then posts them with a license key and optional email as
 * JSON to the server's reviews endpoint. ShouldPrompt decides separately when to ask the user for
 * a review.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace FenlaVik.Core.Reviews;

public class ReviewClient
{
    private readonly string _serverUrl;
    private readonly HttpClient _http;

    public ReviewClient(string serverUrl)
    {
        // Trailing slashes are trimmed so appending "/api/reviews" yields exactly one slash.
        _serverUrl = serverUrl.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    public static void Validate(int rating, string comment)
    {
        if (rating < 1 || rating > 5)
            throw new ArgumentException("Rating must be between 1 and 5");
        if (string.IsNullOrWhiteSpace(comment))
            throw new ArgumentException("Comment is required");
    }

    /// <summary>
    /// Prompts after the first completion or when credits run out exactly.
    /// </summary>
    public static bool ShouldPrompt(int completedCount, int remainingCredits)
    {
        return completedCount == 1 || remainingCredits == 0;
    }

    public async Task<bool> SubmitAsync(string licenseKey, int rating, string comment, string? email = null)
    {
        // Validation runs outside the try, so bad input throws, while network errors and timeouts
        // return false.
        Validate(rating, comment);
        try
        {
            var response = await _http.PostAsJsonAsync(_serverUrl + "/api/reviews", new { licenseKey, rating, comment, email });
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }
}
