/*
 * Checks that the three MesClassesGeneric list types work with collection-initializer syntax and
 * give back their items in the order they were added.
 */
using MesClassesGeneric;
using WindowsInput.Native;
using Xunit;

public class ListTests
{
    [Fact]
    public void ListsKeepWhatIsAddedInOrder()
    {
        var ints = new dummyIntList { 13, 65 };
        var strings = new dummyStringList { "13", "65" };
        var keys = new dummyVkcList { (VirtualKeyCode)0x0D, (VirtualKeyCode)0x41 };

        Assert.Equal(new[] { 13, 65 }, ints);
        Assert.Equal(new[] { "13", "65" }, strings);
        Assert.Equal(new[] { (VirtualKeyCode)0x0D, (VirtualKeyCode)0x41 }, keys);
    }
}
