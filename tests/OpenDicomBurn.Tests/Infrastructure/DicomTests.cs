/*
 * Tests the DICOM infrastructure against the live dcmqrscp from the shared "pacs" collection:
 * C-ECHO failure texts, a C-MOVE that ends through C-GET, Store SCP routing by registered study,
 * and a DICOMDIR media set built from Implicit VR files. Ports come from PacsFixture.FreePort.
 * dcmtk's storescu and dcmdump run through PacsFixture.Run, and most assertions read their printed
 * output.
 */
using System.Net;
using System.Net.Sockets;
using OpenDicomBurn.Application;
using OpenDicomBurn.Domain;
using OpenDicomBurn.Domain.Jobs;
using OpenDicomBurn.Infrastructure.Dicom;
using OpenDicomBurn.Tests.Application;
using Xunit;

namespace OpenDicomBurn.Tests.Infrastructure;

[Collection("pacs")]
public sealed class DicomTests(PacsFixture pacs)
{
    /// <summary>
    /// Builds a loopback node with placeholder AE titles and a fresh Id, for tests that only care
    /// whether anything answers DICOM on the port.
    /// </summary>
    private static PacsNode NodeAt(int port) => new() { Id = Guid.NewGuid(), Host = "127.0.0.1", Port = port, CalledAet = "ANY", CallingAet = "ME" };

    [Fact]
    public async Task Echo_fails_with_the_error_text_or_by_the_timeout()
    {
        var adapter = new DicomClientAdapter();
        // A port just released by FreePort has no listener, so the connection is refused and the
        // error text must say so.
        var refused = await adapter.EchoAsync(NodeAt(PacsFixture.FreePort()), TimeSpan.FromSeconds(5), CancellationToken.None);

        // This listener accepts TCP but never answers DICOM, so only the 300 ms timeout can end
        // the echo; port 0 lets the OS pick the port.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var timedOut = await adapter.EchoAsync(NodeAt(((IPEndPoint)silent.LocalEndpoint).Port), TimeSpan.FromMilliseconds(300), CancellationToken.None);

            Assert.False(refused.Success);
            Assert.Contains("refused", refused.ErrorMessage, StringComparison.OrdinalIgnoreCase);
            Assert.False(timedOut.Success);
            // The expected text shows 300 ms written as "0.3s".
            Assert.Contains("timed out after 0.3s", timedOut.ErrorMessage);
        }
        finally
        {
            // Stopped in finally so the port is released even when an assertion above fails.
            silent.Stop();
        }
    }

    [Fact]
    public async Task A_move_the_pacs_cannot_deliver_completes_through_the_get_fallback_into_the_library()
    {
        using var library = new TempFolder();
        using var storeScp = new StoreScpHost(PacsFixture.FreePort());
        // The fixture's host table maps only OPENDICOMBURN, and this Store SCP listens on a fresh
        // port rather than StoreScpPort, so the PACS has no route for the move.
        var service = new RetrieveService(new RetrieveClientAdapter("NOSUCHAE", storeScp), new LibraryFinalizer(), new FixedClock(), library.Path);

        var job = await service.RunAsync(pacs.Node(RetrieveMode.CMove), PacsFixture.StudyA);

        Assert.Equal(JobState.Completed, job.State);
        Assert.Equal("Completed via C-GET fallback.", job.ErrorText);
        // StudyA holds two instances in the fixture, so the fallback completes two sub-operations.
        Assert.Equal(2, job.CompletedSubOperations);
        var files = await new LibraryStudyLocator().FindInstanceFilesAsync(library.Path, PacsFixture.StudyA, CancellationToken.None);
        Assert.Equal(2, files.Count);
        // Files land under a folder built from patient ID and name ("PAT001", "DOE^JANE") and a
        // study folder starting with the study date 20240315 and an underscore.
        Assert.All(files, f => Assert.StartsWith(Path.Combine(library.Path, "PAT001_DOE_JANE", "20240315_"), f));
        // The job's staging folder under _incomplete, named by the job Id in "N" form, must be
        // gone once the job completes.
        Assert.False(Directory.Exists(Path.Combine(library.Path, "_incomplete", job.Id.ToString("N"))));
    }

    [Fact]
    public void Store_scp_refuses_an_instance_of_a_study_nobody_registered()
    {
        using var staging = new TempFolder();
        int port = PacsFixture.FreePort();
        using var storeScp = new StoreScpHost(port);
        // Only study 9.9.9 is registered, while the file sent below belongs to StudyA.
        using var registration = storeScp.RegisterStudy("9.9.9", staging.Path, _ => { });

        // check: false keeps a non-zero storescu exit from throwing, so the verbose response text
        // can still be checked.
        string output = PacsFixture.Run("storescu", $"-v -aec OPENDICOMBURN 127.0.0.1 {port} {pacs.SourceFiles[0]}", check: false);

        Assert.Contains("Received Store Response (Unknown Status: 0x110)", output);
        // A refused instance leaves nothing anywhere under the staging folder.
        Assert.Empty(Directory.GetFiles(staging.Path, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void Store_scp_keeps_the_newer_route_when_an_older_registration_of_the_same_study_ends()
    {
        using var older = new TempFolder();
        using var newer = new TempFolder();
        int port = PacsFixture.FreePort();
        using var storeScp = new StoreScpHost(port);
        // Not in a using, so it can be disposed before the send while the newer registration stays
        // active.
        IDisposable first = storeScp.RegisterStudy(PacsFixture.StudyA, older.Path, _ => { });
        using var second = storeScp.RegisterStudy(PacsFixture.StudyA, newer.Path, _ => { });
        // Ending the older registration must leave the route the newer one set for the same study.
        first.Dispose();

        PacsFixture.Run("storescu", $"-aec OPENDICOMBURN 127.0.0.1 {port} {pacs.SourceFiles[0]}", check: false);

        // The one stored file sits directly in the newer folder.
        Assert.Single(Directory.GetFiles(newer.Path));
    }

    [Fact]
    public async Task Media_set_from_implicit_files_has_a_dicomdir_and_explicit_instances_with_their_values()
    {
        using var output = new TempFolder();

        var result = await new MediaSetBuilder().BuildAsync(pacs.SourceFiles, output.Path, transcodeToExplicitVrLittleEndian: true, CancellationToken.None);

        // The four values match the record counts checked below: PAT001 and PAT002 give two
        // patients, two studies and two series, and StudyA's two instances plus StudyB's one give
        // three images.
        Assert.Equal(new MediaSetResult(2, 2, 2, 3), result);
        string directory = PacsFixture.Run("dcmdump", Path.Combine(output.Path, "DICOMDIR"));
        Assert.Equal(2, Count(directory, "\"Directory Record\" PATIENT "));
        Assert.Equal(2, Count(directory, "\"Directory Record\" STUDY "));
        Assert.Equal(2, Count(directory, "\"Directory Record\" SERIES "));
        Assert.Equal(3, Count(directory, "\"Directory Record\" IMAGE "));
        // The second image of the first series under the first patient and study is referenced
        // with backslash-separated component names.
        Assert.Contains("refFileID=\"DICOM\\P0000001\\S0000001\\E0000001\\I0000002\"", directory);

        string[] written = Directory.GetFiles(Path.Combine(output.Path, "DICOM"), "*", SearchOption.AllDirectories);
        Assert.Equal(3, written.Length);
        foreach (string file in written)
        {
            string dump = PacsFixture.Run("dcmdump", $"-M +uc {file}");
            // Splitting on the data set marker checks the data set's transfer syntax line, not the
            // file meta header's.
            Assert.Contains("# Used TransferSyntax: Little Endian Explicit", dump.Split("# Dicom-Data-Set")[1]);
            // Birth date, the code inside the sequence item and the four pixel words written by
            // PacsFixture must survive transcoding.
            Assert.Contains("(0010,0030) DA [19700101]", dump);
            Assert.Contains("(0008,0100) SH [CODE1]", dump);
            Assert.Contains("(7fe0,0010) OW 0001\\0002\\0003\\0fff", dump);
        }
    }

    /// <summary>
    /// Splitting yields one more piece than there are non-overlapping matches; for example "a,b,c"
    /// split on "," gives 3 pieces, so the count is 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;
}
