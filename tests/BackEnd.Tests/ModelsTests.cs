/*
 * Tests FileSize parsing, formatting and operators, the self-expiring AutoDisposableData wrapper,
 * and AutoMapProfile's mapping of upper-underscore names.
 */
using AutoMapper;
using net.xBei.Models;

namespace BackEnd.Tests;

public class ModelsTests
{
    /// <summary>
    /// Units are powers of 1024: 1.5M is 1.5 × 1048576 = 1572864 bytes, and ToString gives back the
    /// input text.
    /// </summary>
    [Theory]
    [InlineData("100", 100L, "100")]
    [InlineData("1.5M", 1572864L, "1.5M")]
    [InlineData("2G", 2147483648L, "2G")]
    [InlineData("10K", 10240L, "10K")]
    public void FileSizeParsesNumbersAndUnits(string text, long bytes, string friendly)
    {
        var size = FileSize.Parse(text);
        Assert.Equal(bytes, size.Bytes);
        Assert.Equal(friendly, size.ToString());
    }

    [Fact]
    public void FileSizeRejectsUnknownUnit()
    {
        Assert.Throws<Exception>(() => FileSize.Parse("5X"));
    }

    [Fact]
    public void FileSizeOperatorsTreatNullAsNothing()
    {
        FileSize a = 300, b = 100;
        FileSize? none = null;
        Assert.Equal(400, (a + b).Bytes);
        Assert.Equal(200, (a - b).Bytes);
        // A null operand counts as zero bytes: null − 100 gives −100, 300 + null gives 300, and
        // null compares below a positive size.
        Assert.Equal(-100, (none - b).Bytes);
        Assert.Equal(300, (a + none).Bytes);
        Assert.True(b < a);
        Assert.False(a < b);
        Assert.True(a > none);
        Assert.True(none < a);
    }

    [Fact]
    public void AutoDisposableDataExpires()
    {
        // The value expires 150 ms from now; after a 200 ms sleep it reads as null and IsExpired
        // is true.
        var data = new AutoDisposableData<string>("v", DateTime.Now.AddMilliseconds(150));
        Assert.Equal("v", data.Value);
        Assert.False(data.IsExpired);
        Thread.Sleep(200);
        Assert.Null(data.Value);
        Assert.True(data.IsExpired);
    }

    public class Row { public string? USER_NAME { get; set; } public int USER_ID { get; set; } }
    public class User { public string? UserName { get; set; } public int UserId { get; set; } }
#pragma warning disable CS0618
    public class RowProfile : AutoMapProfile
#pragma warning restore CS0618
    {
        public RowProfile() { CreateMap<Row, User>(); }
    }

    [Fact]
    public void AutoMapProfileMapsUpperUnderscoreToPascalCase()
    {
        var mapper = new MapperConfiguration(c => c.AddProfile<RowProfile>()).CreateMapper();
        var user = mapper.Map<User>(new Row { USER_NAME = "ann", USER_ID = 7 });
        Assert.Equal("ann", user.UserName);
        Assert.Equal(7, user.UserId);
    }
}
