// Stand-in for the fo-dicom package (not served by any reachable registry): the one-time setup
// that DicomEnvironment runs before any file or network use.
namespace FellowOakDicom;

/// <summary>The services a setup registers; this stand-in has only its tag dictionary to prepare.</summary>
public sealed class DicomServiceCollection
{
    internal List<Action> Registrations { get; } = new();
}

public static class DicomServiceCollectionExtensions
{
    /// <summary>Registers the DICOM defaults: the tag dictionary is loaded on Build.</summary>
    public static DicomServiceCollection AddFellowOakDicom(this DicomServiceCollection services)
    {
        services.Registrations.Add(() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DicomTag).TypeHandle));
        return services;
    }
}

public sealed class DicomSetupBuilder
{
    private readonly DicomServiceCollection _services = new();

    public DicomSetupBuilder RegisterServices(Action<DicomServiceCollection> register)
    {
        register(_services);
        return this;
    }

    public void Build()
    {
        foreach (var registration in _services.Registrations)
        {
            registration();
        }
    }
}
