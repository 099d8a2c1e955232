/*
 * Builds a dcmqrscp archive for the "pacs" collection. The constructor writes each instance as
 * dcmtk dump text, converts it with dump2dcm, indexes the files with dcmqridx, writes a config
 * holding one host-table entry and one AE, starts dcmqrscp and blocks until its port accepts TCP.
 * Everything lives under a unique temporary Root, which Dispose deletes after killing the server.
 * The static Run and FreePort helpers are also used directly by other tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using OpenDicomBurn.Domain;
using Xunit;

namespace OpenDicomBurn.Tests.Infrastructure;

/// <summary>
/// dcmtk's dcmqrscp on a free loopback port, holding two patients' studies made with dump2dcm in
/// Implicit VR. Its host table sends C-MOVE results for OPENDICOMBURN to StoreScpPort.
/// </summary>
public sealed class PacsFixture : IDisposable
{
    public const string AeTitle = "PACS";
    /// <summary>
    /// StudyA holds PAT001's two CT instances in series 1; StudyB holds PAT002's single MR instance
    /// in series 3.
    /// </summary>
    public const string StudyA = "1.2.826.0.1.3680043.9.7433.1.1";
    public const string StudyB = "1.2.826.0.1.3680043.9.7433.2.1";

    /// <summary>
    /// The running dcmqrscp, kept so Dispose can kill it and wait for it to exit.
    /// </summary>
    private readonly Process _server;

    public PacsFixture()
    {
        // The "N" GUID suffix gives each fixture instance its own folder, so separate fixtures
        // never share storage or config.
        Root = Path.Combine(Path.GetTempPath(), "odb-pacs-" + Guid.NewGuid().ToString("N"));
        string storage = Path.Combine(Root, "storage");
        Directory.CreateDirectory(storage);
        // Both ports are picked before the config is written, because the config embeds them.
        Port = FreePort();
        StoreScpPort = FreePort();
        SourceFiles =
        [
            WriteInstance(storage, "PAT001", "DOE^JANE", StudyA, "20240315", "CT", "1", "1"),
            WriteInstance(storage, "PAT001", "DOE^JANE", StudyA, "20240315", "CT", "1", "2"),
            WriteInstance(storage, "PAT002", "SMITH^JOHN", StudyB, "20230102", "MR", "3", "1"),
        ];
        // dcmqridx adds the new files to the storage folder's index, which dcmqrscp answers
        // queries from.
        Run("dcmqridx", $"{storage} {string.Join(' ', SourceFiles)}");
        string config = Path.Combine(Root, "pacs.cfg");
        File.WriteAllText(config, $"""
            NetworkTCPPort = {Port}
            MaxPDUSize = 16384
            MaxAssociations = 16
            HostTable BEGIN
            odb = (OPENDICOMBURN, 127.0.0.1, {StoreScpPort})
            HostTable END
            VendorTable BEGIN
            VendorTable END
            AETable BEGIN
            {AeTitle} {storage} RW (100, 1024mb) ANY
            AETable END
            """);
        // Start returns before the server has bound its port, so the next line waits for it.
        _server = Process.Start("dcmqrscp", $"-c {config}");
        WaitUntilListening(Port);
    }

    public string Root { get; }

    public int Port { get; }

    /// <summary>Where dcmqrscp sends C-MOVE results for the AE title OPENDICOMBURN.</summary>
    public int StoreScpPort { get; }

    /// <summary>The archive's three instances, Implicit VR Little Endian Part 10 files.</summary>
    public string[] SourceFiles { get; }

    /// <summary>
    /// CallingAet OPENDICOMBURN matches the host-table entry, so a C-MOVE from this node is sent to
    /// StoreScpPort.
    /// </summary>
    public PacsNode Node(RetrieveMode mode = RetrieveMode.CMove) => new()
    {
        Id = Guid.NewGuid(),
        DisplayName = "Test PACS",
        Host = "127.0.0.1",
        Port = Port,
        CalledAet = AeTitle,
        CallingAet = "OPENDICOMBURN",
        PreferredRetrieve = mode,
    };

    /// <summary>
    /// Binds port 0 so the OS assigns a free port, reads its number, then releases it for the
    /// caller to bind.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs a dcmtk tool and returns what it printed; throws when it fails and check is set.</summary>
    public static string Run(string tool, string arguments, bool check = true)
    {
        using var process = Process.Start(new ProcessStartInfo(tool, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output and standard error are joined in that order, whatever their interleaving
        // was.
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        // With check false the output is returned even when the tool failed; otherwise a failure
        // throws with the command line and its output.
        return process.ExitCode == 0 || !check ? output : throw new InvalidOperationException($"{tool} {arguments} failed: {output}");
    }

    private static string WriteInstance(string folder, string patientId, string patientName, string studyUid, string studyDate, string modality, string seriesNumber, string instanceNumber)
    {
        // UIDs are built by appending; for example StudyA with series "1" and instance "2" gives
        // series UID StudyA + ".1" and SOP UID StudyA + ".1.2".
        string seriesUid = $"{studyUid}.{seriesNumber}";
        string sopUid = $"{seriesUid}.{instanceNumber}";
        // The dump text sits beside the output file under the SOP UID and is deleted once
        // converted.
        string dump = Path.Combine(folder, sopUid + ".dump");
        // Every instance is Implicit VR Little Endian with the CT Image Storage SOP class whatever
        // the modality. Each also holds a one-item sequence with CODE1, and a 2x2 MONOCHROME2
        // image with 16 bits allocated and 12 stored, whose four pixel words are checked again in
        // the media set test.
        File.WriteAllText(dump, $"""
            (0002,0010) UI =LittleEndianImplicit
            (0008,0016) UI =CTImageStorage
            (0008,0018) UI [{sopUid}]
            (0008,0020) DA [{studyDate}]
            (0008,0030) TM [101500]
            (0008,0050) SH [ACC-{patientId}]
            (0008,0060) CS [{modality}]
            (0008,1030) LO [Study of {patientName}]
            (0008,1032) SQ (Sequence with undefined length #=1)
            (fffe,e000) na (Item with undefined length #=1)
            (0008,0100) SH [CODE1]
            (fffe,e00d) na (ItemDelimitationItem)
            (fffe,e0dd) na (SequenceDelimitationItem)
            (0010,0010) PN [{patientName}]
            (0010,0020) LO [{patientId}]
            (0010,0030) DA [19700101]
            (0020,000d) UI [{studyUid}]
            (0020,000e) UI [{seriesUid}]
            (0020,0011) IS [{seriesNumber}]
            (0020,0013) IS [{instanceNumber}]
            (0028,0002) US 1
            (0028,0004) CS [MONOCHROME2]
            (0028,0010) US 2
            (0028,0011) US 2
            (0028,0100) US 16
            (0028,0101) US 12
            (0028,0102) US 11
            (0028,0103) US 0
            (7fe0,0010) OW 0001\0002\0003\0fff
            """);
        string file = Path.Combine(folder, sopUid + ".dcm");
        Run("dump2dcm", $"{dump} {file}");
        File.Delete(dump);
        return file;
    }

    private static void WaitUntilListening(int port)
    {
        // Up to 100 attempts 100 ms apart, about ten seconds plus connect time, before giving up.
        for (int attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var probe = new TcpClient();
                // A successful TCP connect counts as ready; the probe is closed again at once.
                probe.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        throw new InvalidOperationException($"dcmqrscp did not start listening on port {port}.");
    }

    public void Dispose()
    {
        // Killing the whole tree and then waiting makes sure the server is gone before its folder
        // is deleted.
        _server.Kill(entireProcessTree: true);
        _server.WaitForExit();
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// Ties the "pacs" collection name to a single PacsFixture, shared by every test class marked with
/// that collection.
/// </summary>
[CollectionDefinition("pacs")]
public sealed class PacsCollection : ICollectionFixture<PacsFixture>
{
}
