/*
 * Round-trip tests for EncryptUtils: Base64 to and from strings and bytes, Base64 to hex, and DES
 * and triple DES, with Chinese text checking multi-byte characters.
 */
using System.Text;
using net.xBei.Security;

namespace BackEnd.Tests;

public class SecurityTests
{
    [Fact]
    public void Base64RoundTripsAndConvertsToHex()
    {
        Assert.Equal("aGVsbG8=", EncryptUtils.Base64Encrypt("hello"));
        Assert.Equal("hello", EncryptUtils.Base64Decrypt("aGVsbG8="));
        Assert.Equal("aGk=", EncryptUtils.Base64Encrypt(Encoding.ASCII.GetBytes("hi")));
        Assert.Equal("hi"u8.ToArray(), EncryptUtils.Base64DecryptBuffer("aGk="));
        // Hex output is lowercase with two digits per byte, so five bytes give ten digits.
        Assert.Equal("68656c6c6f", EncryptUtils.Base64ToHex("aGVsbG8="));
    }

    [Theory]
    [InlineData("hello")]
    [InlineData("你好，世界")]
    public void DesRoundTrips(string text)
    {
        var encrypted = EncryptUtils.DesEncrypt(text, "12345678", "abcdefgh");
        // NotEqual only shows that the text changed; the decrypt assertion proves the round trip.
        Assert.NotEqual(text, encrypted);
        Assert.Equal(text, EncryptUtils.DesDecrypt(encrypted, "12345678", "abcdefgh"));
    }

    [Theory]
    [InlineData("hello world, a longer text")]
    [InlineData("你好，世界")]
    public void Des3RoundTrips(string text)
    {
        const string key = "123456789012345678901234";
        var encrypted = EncryptUtils.Des3Encrypt(text, key);
        Assert.NotEqual(text, encrypted);
        Assert.Equal(text, EncryptUtils.Des3Decrypt(encrypted, key));
    }

    [Fact]
    public void DecryptOfTextThatIsNotBase64IsEmpty()
    {
        // Input that is not Base64 gives an empty string rather than an exception.
        Assert.Equal("", EncryptUtils.DesDecrypt("not base64!", "12345678", "abcdefgh"));
        Assert.Equal("", EncryptUtils.Des3Decrypt("not base64!", "123456789012345678901234"));
    }
}
