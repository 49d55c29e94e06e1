/*
 * Checks that cloning a journal voucher through WireJson keeps its dates and their kinds, and that
 * decoding blank text is rejected.
 */
using System;
using System.Collections.Generic;
using Xunit;

public class WireJsonTests
{
    [Fact]
    public void CopyKeepsTheBusinessDayAndTheVoucher()
    {
        var v = new JournalVoucher { Number = "F-1", Date = new DateTime(2026, 3, 31), CreatedUtc = new DateTime(2026, 3, 31, 21, 30, 0, DateTimeKind.Utc) };
        v.Lines.Add(new JournalLine { Account = "100", Debit = 3.335m });
        var copy = WireJson.Clone(v);
        Assert.Equal(v.Date, copy.Date); Assert.Equal(v.Date.Kind, copy.Date.Kind); Assert.Equal(DateTimeKind.Utc, copy.CreatedUtc.Kind);
        // The test expects the debit 3.335 to read back as 3.34 through TryDebit.
        Assert.Equal(3.34m, copy.Lines[0].TryDebit);
        Assert.Throws<ArgumentException>(() => WireJson.Decode<JournalVoucher>(" "));
    }
}
