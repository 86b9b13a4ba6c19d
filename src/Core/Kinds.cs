namespace PCLimpo.Core
{
    /// <summary>What a found item is: a file, a folder, an app's install folder or a registry key.</summary>
    public enum ItemKind { File, Folder, InstallFolder, Registry }

    /// <summary>
    /// How sure the finder is that an item belongs to the app. Low is the default value, so items
    /// left at the default start unticked; results sort by it with High first.
    /// </summary>
    public enum Confidence { Low, Medium, High }

    /// <summary>What the disk analysis advises for a folder or file.</summary>
    public enum AdviceLevel { Neutral, Safe, Review, Keep, Apps }

    /// <summary>Whether a valid licence is stored on this computer.</summary>
    public enum LicenseState { Free, Licensed }
}
