using uSync.Publisher.Controllers.Servers.Models;

using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  The send settings as stored ("yes", "no", "user-yes", "user-no") and as the back office edits them.
/// </summary>
public class SendOptionTests
{
    [Theory]
    [InlineData("yes", true, false)]
    [InlineData("no", false, false)]
    [InlineData("user-yes", true, true)]
    [InlineData("user-no", false, true)]
    public void StoredValuesReadAndWriteBack(string stored, bool value, bool editable)
    {
        // "user-" marks a value the user may change. ToString writes the same text back, so a read
        // and a save leave the stored value as it was.
        var option = new SyncSendOption(stored);

        Assert.Equal((value, editable), (option.Value, option.Editable));
        Assert.Equal(stored, option.ToString());
    }
}
