/*
 * Unit-tests the rules the push and pull steps rely on, with no site running. It covers which
 * types lose orphans, how publisher options become dependency flags, paging arithmetic, when a
 * step counts as complete, and what counts as a change. A minimal bundle wraps a request and its
 * options, so ToPublisherActionRequest can be called directly.
 */
using Jumoo.Processing.Core.Processing.Interfaces;

using Umbraco.Cms.Core.Models.Membership;

using uSync.BackOffice;
using uSync.Core;
using uSync.Core.Dependency;
using uSync.Publisher.Configuration;
using uSync.Publisher.Models;
using uSync.Publisher.Process.Models;
using uSync.Publisher.Strategies.Extensions;
using uSync.Publisher.Strategies.Models;

using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  The rules that the push and pull steps rest on.
/// </summary>
public class PublishRuleTests
{
    /// <summary>
    /// A minimal IProcessingBundle with no user, which carries only the request and the options
    /// that the extension reads.
    /// </summary>
    private sealed class Bundle(IProcessingRequest request, IProcessingOptions options) : IProcessingBundle
    {
        public IProcessingRequest Request => request;
        public IProcessingOptions? Options => options;
        public IUser? User => null;
    }

    /// <summary>
    /// Builds an action request for the given primary type. allTypes sets
    /// AllowDeletingOfOrphanedItemsForAllTypes in the publisher options passed to the extension.
    /// </summary>
    private static PublisherActionRequest Request(string primaryType, bool allTypes = false)
        => new Bundle(new PublisherProcessingRequest { Id = Guid.NewGuid() },
                new PublisherProcessingOptions { PublisherOptions = new SyncPublisherOptions { PrimaryType = primaryType } })
            .ToPublisherActionRequest(new uSyncPublisherOptions { AllowDeletingOfOrphanedItemsForAllTypes = allTypes });

    /// <summary>
    /// Content and Document, in any case, map to document orphans, and media maps to media.
    /// Dictionary gets no orphan type unless the all-types option is on, and then it uses its own
    /// name.
    /// </summary>
    [Theory]
    [InlineData("content", false, "document")]
    [InlineData("Document", false, "document")]
    [InlineData("media", false, "media")]
    [InlineData("dictionary", false, "")]
    [InlineData("dictionary", true, "dictionary")]
    public void OrphansAreRemovedOnlyForThePrimaryContentTypes(string primaryType, bool allTypes, string orphans)
        => Assert.Equal(orphans, string.Join(",", Request(primaryType, allTypes).Attributes.OrphanTypes));

    [Fact]
    public void PublisherOptionsBecomeDependencyFlags()
    {
        var flags = new SyncPublisherOptions { IncludeChildren = true, IncludeMedia = true, IncludeAncestors = false }.ToDependencyFlags();

        Assert.True(flags.HasFlag(DependencyFlags.IncludeChildren));
        Assert.True(flags.HasFlag(DependencyFlags.IncludeMedia));
        Assert.False(flags.HasFlag(DependencyFlags.IncludeAncestors));
        Assert.Equal(DependencyFlags.None, new SyncPublisherOptions { IncludeMedia = false }.ToDependencyFlags());
    }

    /// <summary>
    /// With a page size of 10 and 25 items, 3 pages are expected: page 0 is not complete while page
    /// 2 is, so pages count from zero. A total of 10 or 0, or a page size of 0, gives one page that
    /// is complete at once.
    /// </summary>
    [Theory]
    [InlineData(0, 10, 25, false, 3)]
    [InlineData(2, 10, 25, true, 3)]
    [InlineData(0, 10, 10, true, 1)]
    [InlineData(0, 10, 0, true, 1)]
    [InlineData(0, 0, 25, true, 1)]
    public void PagingCompletesOnTheLastPage(int page, int pageSize, int total, bool complete, int pages)
    {
        var request = new SyncPublishRequest { PageNumber = page, PageSize = pageSize };
        Assert.Equal(complete, request.IsPagingComplete(total));
        Assert.Equal(pages, request.ExpectedPageCount(total));
    }

    [Fact]
    public void AStepAdvancesWhenItsActionOrAllItsPagesAreDone()
    {
        // A result completes its step when either allPagesProcessed or actionComplete is set.
        Assert.True(new PublisherActionResult(Guid.NewGuid(), true, allPagesProcessed: true).ToStepResponse().StepComplete);
        Assert.True(new PublisherActionResult(Guid.NewGuid(), true, actionComplete: true).ToStepResponse().StepComplete);

        // With only nextFolder set, the step stays open and names that folder as its next
        // sub-step.
        var paged = new PublisherActionResult(Guid.NewGuid(), true, nextFolder: "Media").ToStepResponse();
        Assert.False(paged.StepComplete);
        Assert.Equal("Media", paged.NextSubStep);
    }

    [Fact]
    public void OnlyRealChangesCount()
    {
        // HasChanges is true when at least one action is not NoChange. A result holding only
        // NoChange actions has no changes and produces no report.
        var response = (PublisherProcessingStepResponse)new PublisherActionResult(Guid.NewGuid())
        {
            Actions = [new uSyncAction { Change = ChangeType.NoChange }, new uSyncAction { Change = ChangeType.Update }]
        }.ToStepResponse();
        Assert.True(response.HasChanges);

        var none = (PublisherProcessingStepResponse)new PublisherActionResult(Guid.NewGuid()) { Actions = [new uSyncAction { Change = ChangeType.NoChange }] }.ToStepResponse();
        Assert.False(none.HasChanges);
        Assert.False(none.ProducedReport);
    }
}
