/*
 * Checks how the view model answers a cloud configuration version offered through the provider. A
 * stored AlwaysUpdate or NeverUpdate policy sends its answer with no prompt, while AlwaysAsk shows
 * the consent prompt and sends the answer given. CloudProvider records each answer in Sent.
 */
using ApplicationOptimization.Views.Modals;
using Xunit;

namespace ApplicationOptimization.Tests;

public class CloudVersionTests
{
    /// <summary>
    /// The policy is stored before CreateViewModel, and the view model is built over CloudProvider,
    /// so Offer reaches it.
    /// </summary>
    private static (StubApp App, CloudProvider Provider) Start(CloudConfigUpdatePolicy policy)
    {
        var app = new StubApp();
        app.SettingsService.CloudConfigUpdatePolicy = (int)policy;
        var provider = new CloudProvider(app.Provider);
        app.CreateViewModel(provider);
        return (app, provider);
    }

    [Fact]
    public void StoredPolicyAnswersWithoutADialog()
    {
        var (app, provider) = Start(CloudConfigUpdatePolicy.AlwaysUpdate);
        provider.Offer("1.0.0.27");
        Assert.Equal(new[] { "True 1.0.0.27" }, provider.Sent);

        (app, provider) = Start(CloudConfigUpdatePolicy.NeverUpdate);
        provider.Offer("1.0.0.28");
        Assert.Equal(new[] { "False 1.0.0.28" }, provider.Sent);
        Assert.Empty(app.Messaging.Shown);
    }

    [Fact]
    public void AlwaysAskSendsTheAnswerGiven()
    {
        var (app, provider) = Start(CloudConfigUpdatePolicy.AlwaysAsk);

        provider.Offer("2");
        app.Messaging.CloudAnswer = CloudConfigConsentResult.No;
        provider.Offer("3");
        app.Messaging.CloudAnswer = CloudConfigConsentResult.Closed;
        provider.Offer("4");
        // An empty version shows no prompt and sends nothing. A Closed answer shows the prompt but
        // sends nothing, so only two answers are recorded.
        provider.Offer("");

        Assert.Equal(new[] { "cloud: 2", "cloud: 3", "cloud: 4" }, app.Messaging.Shown);
        Assert.Equal(new[] { "True 2", "False 3" }, provider.Sent);
    }
}
