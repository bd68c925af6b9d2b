/*
 * Lets EF Core store DateTime values as UTC text and read them back leniently from older rows.
 * Writes always produce round-trip "O" text, while reads accept that text, bare integers and other
 * parseable date strings, and return DateTime.MinValue marked as UTC instead of throwing on
 * anything else.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Dravarel.Todo.Application.Data.Converters;

public sealed class LenientUtcDateTimeStringConverter : ValueConverter<DateTime, string>
{
    public LenientUtcDateTimeStringConverter()
        : base(
            model => ConvertModelToProvider(model),
            provider => ConvertProviderToModel(provider))
    {
    }

    private static string ConvertModelToProvider(DateTime value)
    {
        // Store canonical UTC ISO-8601 text.
        var utcValue = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

        return utcValue.ToString("O", CultureInfo.InvariantCulture);
    }

    private static DateTime ConvertProviderToModel(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        }

        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epoch))
        {
            const long maxUnixMs = 253402300799999L;
            const long maxUnixSec = 253402300799L;

            // Some historical sqlite rows may store ticks/unix-s/unix-ms as raw INTEGER.
            // Interpret these defensively at read time instead of throwing. Seconds are tried
            // before milliseconds, since every seconds value also lies in the milliseconds range.
            if (epoch >= DateTime.MinValue.Ticks && epoch <= DateTime.MaxValue.Ticks && epoch >= 10000000000000L)
            {
                return new DateTime(epoch, DateTimeKind.Utc);
            }

            if (epoch >= 0L && epoch <= maxUnixSec)
            {
                return DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime;
            }

            // Integers outside all three ranges, such as negatives, leave this block and are tried
            // as date text below.
            if (epoch >= 0L && epoch <= maxUnixMs)
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(epoch).UtcDateTime;
            }
        }

        // AssumeUniversal treats text with no offset as UTC and AdjustToUniversal converts text
        // with an offset to UTC, so either way the result is a UTC value.
        if (DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsedDateTime))
        {
            return parsedDateTime.Kind == DateTimeKind.Utc
                ? parsedDateTime
                : DateTime.SpecifyKind(parsedDateTime, DateTimeKind.Utc);
        }

        // Last-resort guard against corrupted rows.
        return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
    }
}
