using System.Collections.Concurrent;
using FellowOakDicom.Network;

namespace OpenDicomBurn.Infrastructure.Dicom;

/// <summary>
/// In-process DICOM StoreSCP. Remote nodes send instances here; each one is staged to the
/// directory registered for its study.
/// </summary>
public sealed class StoreScpHost : IDisposable
{
    private readonly IDicomServer _server;
    /// <summary>
    /// Shared with every StoreScpProvider instance as server user state, so registrations made here
    /// are seen by associations already open.
    /// </summary>
    private readonly ConcurrentDictionary<string, StoreScpContext> _routesByStudyUid = new();

    public StoreScpHost(int port)
    {
        // Must run before the server is created so fo-dicom's services are set up.
        DicomEnvironment.EnsureInitialized();
        _server = DicomServerFactory.Create<StoreScpProvider>(port, userState: _routesByStudyUid);
    }

    public int Port => _server.Port;

    /// <summary>
    /// Registering a study UID that is already present replaces the earlier route; the returned
    /// handle removes its own entry only.
    /// </summary>
    public IDisposable RegisterStudy(string studyInstanceUid, string stagingDirectory, Action<string> onInstanceReceived)
    {
        var context = new StoreScpContext(stagingDirectory, onInstanceReceived);
        _routesByStudyUid[studyInstanceUid] = context;
        return new Registration(_routesByStudyUid, studyInstanceUid, context);
    }

    public void Dispose() => _server.Dispose();

    private sealed class Registration : IDisposable
    {
        private readonly ConcurrentDictionary<string, StoreScpContext> _routes;
        private readonly string _studyInstanceUid;
        private readonly StoreScpContext _context;
        public Registration(ConcurrentDictionary<string, StoreScpContext> routes, string studyInstanceUid, StoreScpContext context)
        {
            _routes = routes;
            _studyInstanceUid = studyInstanceUid;
            _context = context;
        }
        /// <summary>
        /// Removes the entry only while it is still this handle's route, so disposing an older
        /// handle after the same study was registered again keeps the newer route.
        /// </summary>
        public void Dispose() => _routes.TryRemove(KeyValuePair.Create(_studyInstanceUid, _context));
    }
}
