/*
 * Checks Gs1CheckDigit: Calculate derives the last digit of a 13-digit body, and IsValid accepts
 * the 14-digit code ending in that digit but refuses a wrong digit or a letter.
 */
using MelteFen.Application;
using Xunit;

namespace MelteFen.Mac.Tests;

public class Gs1Tests
{
    [Fact]
    public void CheckDigitAcceptsTheDemoGtinAndRefusesAWrongOne()
    {
        Assert.Equal("2", Gs1CheckDigit.Calculate("0001234567891"));
        Assert.True(Gs1CheckDigit.IsValid("00012345678912"));
        Assert.False(Gs1CheckDigit.IsValid("00012345678913"));
        Assert.False(Gs1CheckDigit.IsValid("0001234567891A"));
        Assert.Throws<ArgumentException>(() => Gs1CheckDigit.Calculate(""));
    }
}
