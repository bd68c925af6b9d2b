/*
 * Checks that the converter reads each text form it accepts (ticks, Unix milliseconds or seconds,
 * and ISO text) as the same UTC instant, and writes local times back as UTC round-trip text.
 */
using Dravarel.Todo.Application.Data.Converters;

namespace Dravarel.Todo.Tests;

public class LenientUtcDateTimeStringConverterTests
{
    [Fact]
    public void ReadsTicksUnixTimesIsoTextAndFallsBackToMinValue()
    {
        var converter = new LenientUtcDateTimeStringConverter();
        var expected = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        DateTime Read(string value) => (DateTime)converter.ConvertFromProvider(value)!;

        Assert.Equal(expected, Read(expected.Ticks.ToString()));
        Assert.Equal(expected, Read(new DateTimeOffset(expected).ToUnixTimeMilliseconds().ToString()));
        Assert.Equal(expected, Read(new DateTimeOffset(expected).ToUnixTimeSeconds().ToString()));
        // With the +02:00 offset, 09:08:09 there is 07:08:09 UTC.
        Assert.Equal(expected, Read("2024-05-06T09:08:09+02:00"));
        // Text without an offset is taken as UTC, not as local time.
        Assert.Equal(expected, Read("2024-05-06 07:08:09"));
        Assert.Equal(DateTimeKind.Utc, Read("2024-05-06 07:08:09").Kind);
        // Blank or unparsable text yields DateTime.MinValue instead of throwing.
        Assert.Equal(DateTime.MinValue, Read(" "));
        Assert.Equal(DateTime.MinValue, Read("not a date"));

        var local = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Local);
        Assert.Equal(local.ToUniversalTime().ToString("O"), converter.ConvertToProvider(local));
    }
}
