/*
 * Checks that the built-in help topics parse into typed blocks (pattern rows with a key and text,
 * tips and warnings), and that Matches with an upper-case term still finds the Duplicates topic
 * without matching every topic.
 */
using SortMyPics.UI;
using Xunit;

namespace SortMyPics.Tests;

public class HelpTests
{
    [Fact]
    public void TopicsParseTheirBlocksAndSearchFindsOnlyMatchingTopics()
    {
        var patterns = HelpContent.Topics.Single(t => t.Title == "Folder and file name patterns");
        var year = patterns.Blocks.First(b => b.Kind == HelpBlockKind.Row);
        Assert.Equal(("{yyyy}", "Year, e.g. 2023."), (year.Key, year.Text));
        Assert.Contains(patterns.Blocks, b => b.Kind == HelpBlockKind.Tip && b.Text.StartsWith("The Example line"));
        Assert.Contains(HelpContent.Topics, t => t.Blocks.Any(b => b.Kind == HelpBlockKind.Warning));

        // Upper-case on purpose: the Duplicates topic must still match.
        var duplicates = HelpContent.Topics.Where(t => t.Matches("DUPLICATE")).ToList();
        Assert.Contains(duplicates, t => t.Title == "Duplicates");
        Assert.True(duplicates.Count < HelpContent.Topics.Count);
        Assert.DoesNotContain(HelpContent.Topics, t => t.Matches("xylophone"));
    }
}
