/*
 * Checks that the 24-hour time picker turns a second of the day into hh:mm:ss text and back, and
 * rejects times it cannot read.
 */
using UPScom.App.Client.Shared;

namespace UPScom.Tests;

public class ClientTests
{
    [Fact]
    public void TimePickerConvertsBetweenSecondOfDayAndTimeOfDay()
    {
        Assert.Equal("01:02:03", TimePicker24h.ToTimeString(3723));
        Assert.Equal("23:59:59", TimePicker24h.ToTimeString(86399));
        Assert.Equal(3723u, TimePicker24h.ToSecondOfDay("01:02:03"));
        Assert.Equal(86399u, TimePicker24h.ToSecondOfDay("23:59:59"));
        // 24:00:00 is one second past the last valid 86399, and "1:2" lacks seconds, so both give
        // null rather than a number.
        Assert.Null(TimePicker24h.ToSecondOfDay("24:00:00"));
        Assert.Null(TimePicker24h.ToSecondOfDay("1:2"));
    }
}
