/*
 * Pins the pure rules in LabPortal.Core, with no web app or database involved. These are: parsing
 * and editing of the Owner/Duration/Description lines in VM Notes, the default duration, host
 * volume JSON and its low-space filter, path containment under a storage root, disk path
 * extraction, and taking the account part of a user name.
 */
using LabPortal.Core;

namespace LabPortal.Tests;

/// <summary>The rules of the LabPortal.Core helpers that inventory, Notes edits and the lifecycle rest on.</summary>
public class CoreRulesTests
{
    [Fact]
    public void NotesTemplateParsesTheThreeLinesIgnoringKeyCaseAndOtherText()
    {
        // The parse skips the intro line, accepts "owner" and "DURATION" in any case, copes with
        // CRLF and trims the padded email.
        var p = VmNotes.Parse("Some intro\r\nowner:  jane@corp.example \r\nDURATION: 2027-02-28\r\nDescription: SQL lab");

        Assert.True(p.IsValid);
        Assert.Null(p.Error);
        Assert.Equal((new DateOnly(2027, 2, 28), "jane@corp.example", "SQL lab"), (p.Duration, p.OwnerEmail, p.Description));
    }

    /// <summary>
    /// Each row breaks one rule. Duration is missing or not yyyy-MM-dd, the owner is a domain
    /// account or an address without a dotted domain, or Description is missing. Empty text is
    /// reported as missing Owner.
    /// </summary>
    [Theory]
    [InlineData("Owner: jane@corp.example\nDescription: x", "no Duration")]
    [InlineData("Owner: jane@corp.example\nDuration: 28.02.2027\nDescription: x", "is not a date")]
    [InlineData("Owner: CORP\\jane\nDuration: 2027-02-28\nDescription: x", "not an email")]
    [InlineData("Owner: jane@localhost\nDuration: 2027-02-28\nDescription: x", "not an email")]
    [InlineData("Owner: jane@corp.example\nDuration: 2027-02-28", "no Description")]
    [InlineData("", "no Owner")]
    public void AnIncompleteTemplateIsInvalidWithANotesTemplateError(string notes, string problem)
    {
        var p = VmNotes.Parse(notes);

        Assert.False(p.IsValid);
        Assert.StartsWith("Notes template", p.Error);
        Assert.Contains(problem, p.Error);
    }

    [Fact]
    public void EditingOneLineKeepsTheRestAndAMissingLineIsAdded()
    {
        var notes = "Owner: a@corp.example\nDuration: 2027-01-01\nkeep me\nDescription: old";

        Assert.Equal("Owner: a@corp.example\nDuration: 2027-03-31\nkeep me\nDescription: old",
            VmNotes.WithDuration(notes, new DateOnly(2027, 3, 31)));
        Assert.Equal("Owner: b@corp.example\nDuration: 2027-01-01\nkeep me\nDescription: old", VmNotes.WithOwner(notes, " b@corp.example "));
        Assert.Equal("free text\nDescription: new", VmNotes.WithDescription("free text\r\n", "new"));
        Assert.Equal("Duration: 2027-03-31", VmNotes.WithDuration(null, new DateOnly(2027, 3, 31)));
    }

    [Fact]
    public void DefaultDurationIsCreationPlusMonthsOrTodayPlusMonthsOnceThatPassed()
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        // Created 10 days ago plus 2 months is still ahead, so that date is kept. Created a year
        // ago plus 2 months has passed, so today plus 2 months is used instead.
        Assert.Equal(today.AddDays(-10).AddMonths(2), VmNotes.DefaultDurationFrom(DateTime.UtcNow.AddDays(-10), 2));
        Assert.Equal(today.AddMonths(2), VmNotes.DefaultDurationFrom(DateTime.UtcNow.AddYears(-1), 2));
    }

    [Fact]
    public void HostVolumesParseTheInventoryShapeAndTheStoredFormAlike()
    {
        // The third entry has no wmiPath and is dropped, and the missing label of C: becomes "".
        // The reported shape and the ToJson form must parse to equal lists.
        var reported = HostDisks.Parse("""[{"wmiPath":"D:","label":"Data","totalGB":500,"freeGB":40.5},{"wmiPath":"C:","totalGB":100,"freeGB":90},{"label":"no name"}]""");

        Assert.Equal([new HostVolume("D:", "Data", 40.5, 500), new HostVolume("C:", "", 90, 100)], reported);
        Assert.Equal(reported, HostDisks.Parse(HostDisks.ToJson(reported)));
        // With a threshold of 50, D: with 40.5 free is low and C: with 90 is not. The signature
        // sorts the names, giving "C:|D:" though D: came first.
        Assert.Equal(["D:"], HostDisks.Low(reported, 50).Select(v => v.Name));
        Assert.Equal("C:|D:", HostDisks.Signature(reported));
        Assert.Empty(HostDisks.Parse("not json"));
    }

    [Theory]
    [InlineData(@"C:\VMs", @"c:\vms\lab\lab.vhdx", true)]
    [InlineData(@"C:\VMs\", @"C:\VMs", true)]
    [InlineData(@"C:\VMs", "C:\\VMs/lab/lab.vhdx", true)]
    [InlineData(@"C:\VMs", @"C:\VMs2\lab.vhdx", false)]
    [InlineData(@"C:\VMs", null, false)]
    public void StoragePathsAreUnderTheRootIgnoringCaseAndSlashKind(string root, string? path, bool under)
        => Assert.Equal(under, StoragePaths.IsUnder(root, path));

    [Fact]
    public void VmDiskPathsAndDiskFiles()
    {
        // An empty path is skipped. A disk file is recognised by extension without regard to case,
        // so .AVHDX counts and .iso does not.
        Assert.Equal([@"C:\a.vhdx", @"C:\b.iso"], VmDisks.Paths("""[{"path":"C:\\a.vhdx"},{"path":""},{"path":"C:\\b.iso"}]"""));
        Assert.True(VmDisks.IsDiskFile(@"C:\a.AVHDX"));
        Assert.False(VmDisks.IsDiskFile(@"C:\b.iso"));
    }

    [Theory]
    [InlineData(@"CORP\jdoe", "jdoe")]
    [InlineData("jdoe@corp.example", "jdoe")]
    [InlineData(" jdoe ", "jdoe")]
    public void SamPartIsTheAccountPart(string name, string sam) => Assert.Equal(sam, VmNaming.SamPart(name));
}
