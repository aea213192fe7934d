/*
 * Pins how Area.DisplayName rewrites names: it swaps fixed words and changes a final digit, 0
 * becoming @ and 2 becoming B. Earlier digits stay, and an empty Area gives an empty string.
 */
using TorroVio.Models;

namespace TorroVio.Tests;

public class AreaTests
{
    [Fact]
    public void DisplayName_ReplacesWordsAndTurnsTheLastDigitIntoALetter()
    {
        Assert.Equal("全国随机B", new Area { Name = "全国混合2" }.DisplayName);
        Assert.Equal("广东自营 自营 自营", new Area { Name = "广东大带宽 大宽带 大宽度" }.DisplayName);
        Assert.Equal("线路1B", new Area { Name = "线路12" }.DisplayName);
        Assert.Equal("线路@", new Area { Name = "线路0" }.DisplayName);
        Assert.Equal("上海", new Area { Name = "上海" }.DisplayName);
        Assert.Equal("", new Area().DisplayName);
    }
}
