/*
 * Checks the argument rules of QuickConnectConsentSigner.SignExplicitDecision. Every invalid input
 * must throw ArgumentException, with the expected message or ParamName. Valid input goes on to the
 * CNG key, which on the test platform throws PlatformNotSupportedException. That exception
 * therefore shows that validation passed.
 */
namespace CybeLio.Tests;

public class QuickConnectConsentSignerTests
{
    /// <summary>
    /// A well-formed 32-byte nonce, so only the argument under test is invalid.
    /// </summary>
    private static readonly string Nonce = Convert.ToBase64String(new byte[32]);

    private static void Sign(string stateName, Guid[] ids, string nonceBase64) =>
        QuickConnectConsentSigner.SignExplicitDecision(stateName, ids[0], ids[1], ids[2], ids[3], ids[4], nonceBase64, true);

    /// <summary>
    /// Five fresh ids, with Guid.Empty at the index given, or none at all for the default of -1.
    /// </summary>
    private static Guid[] Ids(int emptyAt = -1) => Enumerable.Range(0, 5).Select(i => i == emptyAt ? Guid.Empty : Guid.NewGuid()).ToArray();

    // Each rule refuses with an ArgumentException before the CNG key is touched (which here would
    // end in PlatformNotSupportedException).
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void EmptyIdIsRefused(int emptyAt) =>
        Assert.Equal("Identificadores de consentimiento inválidos.", Assert.Throws<ArgumentException>(() => Sign("default", Ids(emptyAt), Nonce)).Message);

    [Theory]
    [InlineData(" ", null)]
    [InlineData("default", "no-es-base64!")]
    [InlineData("default", "AAAA")]
    public void BlankStateNameOrBadNonceIsRefused(string stateName, string? nonceBase64)
    {
        var error = Assert.Throws<ArgumentException>(() => Sign(stateName, Ids(), nonceBase64 ?? Nonce));
        // A null nonce in the data means a valid nonce paired with a blank state name. That case
        // expects stateName, and both bad nonces expect nonceBase64.
        Assert.Equal(nonceBase64 is null ? "stateName" : "nonceBase64", error.ParamName);
    }

    [Fact]
    public void ValidArgumentsReachTheKey() =>
        Assert.Throws<PlatformNotSupportedException>(() => Sign("default", Ids(), Nonce));
}
