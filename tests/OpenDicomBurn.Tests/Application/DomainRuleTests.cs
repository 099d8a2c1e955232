/*
 * Checks domain rules directly on the objects: the job state machine, when query criteria count as
 * empty, how library and media paths are built, and how free space is read for a folder that does
 * not exist yet. No fakes are involved, so the expected strings, counts and exceptions in each
 * test are the rules themselves.
 */
using OpenDicomBurn.Domain;
using OpenDicomBurn.Domain.Jobs;
using OpenDicomBurn.Domain.Storage;
using Xunit;

namespace OpenDicomBurn.Tests.Application;

public sealed class DomainRuleTests
{
    /// <summary>
    /// A fixed UTC start makes timestamps compare exactly; later steps add whole seconds to it.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Job_walks_the_legal_path_and_refuses_other_transitions()
    {
        var job = new RetrieveJob();
        job.TransitionTo(JobState.Running, At);
        job.TransitionTo(JobState.Retrieving, At.AddSeconds(1));
        job.TransitionTo(JobState.Verifying, At.AddSeconds(2));
        job.TransitionTo(JobState.Completed, At.AddSeconds(3), "note");

        // StartedAt comes from the Running step and CompletedAt from the Completed step, and the
        // note given with Completed lands in ErrorText. A completed job then refuses even a move
        // to Failed.
        Assert.Equal((At, At.AddSeconds(3), "note"), (job.StartedAt, job.CompletedAt, job.ErrorText));
        Assert.Throws<InvalidOperationException>(() => job.TransitionTo(JobState.Failed, At));

        // A fresh job may not jump straight to Verifying, but it may be cancelled at once.
        var skipping = new RetrieveJob();
        Assert.Throws<InvalidOperationException>(() => skipping.TransitionTo(JobState.Verifying, At));
        skipping.TransitionTo(JobState.Cancelled, At);
        Assert.Equal(JobState.Cancelled, skipping.State);
    }

    [Fact]
    public void Criteria_are_empty_only_without_text_dates_or_modalities()
    {
        // Whitespace-only text and a result limit alone still count as empty; any one of accession
        // number, a date bound or a modality makes the criteria non-empty.
        Assert.True(new QueryCriteria { PatientName = "  ", MaxResults = 5 }.IsEmpty());
        Assert.False(new QueryCriteria { AccessionNumber = "A1" }.IsEmpty());
        Assert.False(new QueryCriteria { StudyDateTo = new DateOnly(2024, 1, 1) }.IsEmpty());
        Assert.False(new QueryCriteria { Modalities = ["CT"] }.IsEmpty());
    }

    [Fact]
    public void Library_path_is_sanitized_and_its_study_folder_carries_the_uid_hash()
    {
        string path = LibraryPathBuilder.BuildInstancePath("/lib", "ID/1", "DOE^JOHN", "1.2.3", new DateOnly(2024, 5, 6), "2", "CT", "1.2.3.4");

        // Relative to the root, the file sits in four segments: patient folder, study folder, an
        // unchecked third folder, then the file. The patient folder joins id and name with slash
        // and caret turned into underscores, the study folder ends in an 8-character hash of the
        // study UID, and the file is named after the last UID.
        string[] parts = Path.GetRelativePath("/lib", path).Split(Path.DirectorySeparatorChar);
        Assert.Equal(4, parts.Length);
        Assert.Equal("ID_1_DOE_JOHN", parts[0]);
        Assert.EndsWith("_" + PathSanitizer.ShortHash("1.2.3", 8), parts[1]);
        Assert.Equal("1.2.3.4.dcm", parts[3]);
        // A bare parent-directory segment becomes an underscore, so it cannot climb out of the
        // library.
        Assert.Equal("_", PathSanitizer.SanitizeSegment("..", 10));
    }

    [Fact]
    public void Media_ids_are_valid_file_id_components_and_stable()
    {
        var layout = new MediaLayoutBuilder();
        var first = layout.Locate("P1", "S1", "E1", "I1");
        var second = layout.Locate("P1", "S1", "E1", "I2");
        var otherPatient = layout.Locate("P2", "S1", "E1", "I1");

        // Every segment must be 1 to 8 upper-case letters, digits or underscores, the DICOM file
        // ID component form. Two instances of one series share the first four segments and differ
        // only in the fifth, and another patient already differs at index 1.
        Assert.All(first.PathSegments.Concat(second.PathSegments).Concat(otherPatient.PathSegments),
            s => Assert.Matches("^[A-Z0-9_]{1,8}$", s));
        Assert.Equal(first.PathSegments[..4], second.PathSegments[..4]);
        Assert.NotEqual(first.PathSegments[4], second.PathSegments[4]);
        Assert.NotEqual(first.PathSegments[1], otherPatient.PathSegments[1]);
        // Asking the same builder again gives the same segments.
        Assert.Equal(first.PathSegments, layout.Locate("P1", "S1", "E1", "I1").PathSegments);
    }

    [Fact]
    public void Free_space_is_read_from_the_nearest_existing_parent()
    {
        // A random folder two levels below temp, so neither level exists.
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "deeper");

        // With a 1-byte threshold the temp drive cannot be below it, and with long.MaxValue it
        // must be. Both results together show that a real free-space figure was read from an
        // existing ancestor; a zero for the missing path would have made the first call true.
        Assert.False(FreeSpaceChecker.IsBelowWarningThreshold(missing, 1));
        Assert.True(FreeSpaceChecker.IsBelowWarningThreshold(missing, long.MaxValue));
    }
}
