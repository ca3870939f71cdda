/*
 * Checks ServerLicenseProvider and ReviewClient against the service at Stubs.Url, plus
 * ReviewClient's static rules for validating a review and for when to prompt for one.
 */
using System.Net;
using System.Net.Sockets;
using FenlaVik.Core.Licensing;
using FenlaVik.Core.Reviews;

namespace FenlaVik.Core.Tests;

public class LicensingAndReviewTests
{
    [Fact]
    public void The_licence_server_stand_in_grants_nothing()
    {
        var license = new ServerLicenseProvider(Stubs.Url, "ANY-KEY");

        Assert.False(license.IsValid());
        Assert.Equal(0, license.RemainingCredits);
        Assert.False(license.CanProcess("book.xls"));
        // With no credits, ConsumeCredit throws instead of returning a failure.
        Assert.Throws<InvalidOperationException>(license.ConsumeCredit);
    }

    [Fact]
    public void Validate_refuses_a_rating_outside_one_to_five_and_an_empty_comment()
    {
        Assert.Contains("between 1 and 5", Assert.Throws<ArgumentException>(() => ReviewClient.Validate(6, "ok")).Message);
        Assert.Contains("Comment", Assert.Throws<ArgumentException>(() => ReviewClient.Validate(3, "  ")).Message);
    }

    [Fact]
    public void ShouldPrompt_after_the_first_conversion_or_at_zero_credits()
    {
        // A prompt comes after exactly one finished conversion or once credits reach zero; two
        // conversions with ten credits left give none.
        Assert.True(ReviewClient.ShouldPrompt(1, 10));
        Assert.True(ReviewClient.ShouldPrompt(4, 0));
        Assert.False(ReviewClient.ShouldPrompt(2, 10));
    }

    [Fact]
    public async Task SubmitAsync_posts_to_the_review_service_and_is_false_where_none_listens()
    {
        Assert.True(await new ReviewClient(Stubs.Url).SubmitAsync("ANY-KEY", 5, "Smooth migration", "a@b.test"));

        // Binding port 0 lets the OS pick a free port, and stopping the listener leaves nothing
        // there, so SubmitAsync must report false instead of throwing.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Assert.False(await new ReviewClient($"http://127.0.0.1:{freePort}").SubmitAsync("ANY-KEY", 5, "Smooth"));
    }
}
