/*
 * These tests run the web service providers against a LibraryHost.WebMethod server, which records
 * each posted form and replies with the given status and body. The advertisement tests check form
 * encoding, case-insensitive JSON property names, null for missing fields, and an empty list on a
 * failed or empty reply. The last test pushes SafetyDocsPage, waits for its asynchronous fetch,
 * filters documents by title words, and checks that selecting one logs an open of its URL.
 */
using System.Net;
using Microsoft.Maui.Controls;
using Quararel.Maui.Models;
using Quararel.Maui.Pages;

namespace SafetyJSA.Tests.Library;

[Collection(MauiUi.Name)]
public class WebServiceProviderTests
{
    /// <summary>
    /// The space and ampersand in "KEY &amp; CO" check form URL encoding, which gives "KEY+%26+CO".
    /// </summary>
    static readonly Dictionary<string, string> Parameters = new() { ["accountId"] = "7", ["syskey"] = "KEY & CO" };

    [Fact]
    public async Task Ads_are_posted_for_as_form_fields_and_read_from_the_asmx_envelope()
    {
        // The payload mixes camelCase and PascalCase names and a quoted position, so the reader
        // must accept both name styles and a string number.
        using var server = new LibraryHost.WebMethod(HttpStatusCode.OK, LibraryHost.WebMethod.Asmx(
            """[{"position":"2","imageUrl":"https://ads.test/b_XYZ.png","actionUrl":"https://ads.test/go?a=1&b=2"},{"Position":1,"ImageUrl":"https://ads.test/a_XYZ.png"}]"""));

        var ads = await new WebServiceAdvertisementProvider(server.Url, Parameters).GetAll();

        Assert.Equal("accountId=7&syskey=KEY+%26+CO", Assert.Single(server.Forms));
        // Ads come back in reply order (2 then 1), not sorted by position.
        Assert.Equal(new[] { 2, 1 }, ads.Select(x => x.Position));
        Assert.Equal("https://ads.test/go?a=1&b=2", ads[0].ActionUrl);
        Assert.Null(ads[1].ActionUrl);
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "[{\"position\":1}]")]
    [InlineData(HttpStatusCode.OK, "")]
    public async Task A_failed_or_empty_reply_gives_no_ads(HttpStatusCode status, string payload)
    {
        using var server = new LibraryHost.WebMethod(status, payload.Length == 0 ? payload : LibraryHost.WebMethod.Asmx(payload));

        // Both a 500 status with a valid body and an empty 200 body produce an empty list rather
        // than an exception.
        Assert.Empty(await new WebServiceAdvertisementProvider(server.Url, Parameters).GetAll());
    }

    [Fact]
    public void The_safety_docs_page_searches_the_fetched_documents_by_title_words_and_opens_the_chosen_one() => LibraryHost.Run(async (host, navigation) =>
    {
        using var server = new LibraryHost.WebMethod(HttpStatusCode.OK, LibraryHost.WebMethod.Asmx(
            """[{"title":"Lockout / Tagout procedure","url":"https://docs.test/loto.pdf"},{"title":"Forklift checklist","url":"https://docs.test/fork.pdf"}]"""));
        var page = new SafetyDocsPage
        {
            SafetyDocProvider = new WebServiceSafetyDocItemProvider(server.Url, new() { ["accountId"] = "7", ["productId"] = "4" }),
            PlaceholderText = "Search Safety Docs"
        };

        await navigation.PushAsync(page);
        var docs = MauiUi.Find<CollectionView>((View)page.Content)[0];
        // The documents load asynchronously after the push, so the test polls until ItemsSource is
        // set.
        await LibraryHost.Until(() => docs.ItemsSource != null);
        Assert.Equal("accountId=7&productId=4", Assert.Single(server.Forms));
        Assert.Equal(2, docs.ItemsSource.Cast<SafetyDocItem>().Count());

        var search = MauiUi.Find<SearchBar>((View)page.Content)[0];
        Assert.Equal("Search Safety Docs", search.Placeholder);
        // Each word is matched case-insensitively and in any order against titles, so only
        // "Lockout / Tagout procedure" remains.
        search.Text = "tagout LOCKOUT";
        var match = Assert.Single(docs.ItemsSource.Cast<SafetyDocItem>());

        // Selecting an item opens its URL, which the host logs as "open <url>", and the page then
        // clears the selection.
        docs.SelectedItem = match;
        await LibraryHost.Until(() => host.Log.Contains("open https://docs.test/loto.pdf"));
        Assert.Null(docs.SelectedItem);
    });
}
