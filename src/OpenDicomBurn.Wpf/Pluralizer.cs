namespace OpenDicomBurn.Wpf;

public static class Pluralizer
{
    /// <summary>The singular for a count of exactly one, the plural otherwise (0 images, 1 image, 2 images).</summary>
    public static string Pluralize(int count, string singular, string plural) => count == 1 ? singular : plural;
}
