/*
 * Encoding and then decoding a registry value must give back the same value with the same CLR type
 * for each RegistryValueKind. Reg.Same compares by kind, not by reference.
 */
using Microsoft.Win32;

namespace Fenreria.Core.Tests;

public class RegistryTests
{
    [Fact]
    public void EncodeThenDecodeGivesTheSameValuePerKind()
    {
        var values = new (RegistryValueKind Kind, object Value)[]
        {
            (RegistryValueKind.DWord, -1),
            (RegistryValueKind.QWord, 1L << 40),
            (RegistryValueKind.String, "Valor"),
            (RegistryValueKind.ExpandString, @"%SystemRoot%\x"),
            (RegistryValueKind.MultiString, new[] { "a", "b c" }),
            (RegistryValueKind.Binary, new byte[] { 0, 1, 255 }),
        };
        foreach (var (kind, value) in values)
        {
            var back = Reg.Decode(kind, Reg.Encode(kind, value));
            Assert.Equal(value.GetType(), back.GetType());
            Assert.True(Reg.Same(value, back), kind.ToString());
        }
    }

    [Fact]
    public void SameComparesByKind()
    {
        Assert.True(Reg.Same(null, null));
        Assert.False(Reg.Same(null, 0));
        // Numbers match across int and long, and single strings match without regard to case.
        // Multi-string elements, however, are case-sensitive.
        Assert.True(Reg.Same(1, 1L));
        Assert.True(Reg.Same("Deny", "deny"));
        Assert.False(Reg.Same(new[] { "A" }, new[] { "a" }));
        Assert.False(Reg.Same(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
        Assert.False(Reg.Same(1, "1"));
    }
}
