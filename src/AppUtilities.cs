namespace Ixsavik.Shared;

/// <summary>
/// Facts about the computer that the program runs on.
/// </summary>
public static class AppUtilities
{
    /// <summary>
    /// The machine name of the author's old laptop.
    /// </summary>
    private const string LanveTroLaptopOldMachineName = "LANVETRO-OLD";

    /// <summary>
    /// The machine name of the author's new laptop.
    /// </summary>
    private const string LanveTroLaptopNewMachineName = "LANVETRO-NEW";

    /// <summary>
    /// Whether the program runs on the author's old laptop.
    /// </summary>
    public static bool UserIsLanveTroLaptopOld => IsMachine(LanveTroLaptopOldMachineName);

    /// <summary>
    /// Whether the program runs on the author's new laptop.
    /// </summary>
    public static bool UserIsLanveTroLaptopNew => IsMachine(LanveTroLaptopNewMachineName);

    /// <summary>
    /// Whether this computer has the machine name <paramref name="machineName"/>.
    /// </summary>
    /// <param name="machineName">The machine name, in any case.</param>
    private static bool IsMachine(string machineName) =>
        string.Equals(Environment.MachineName, machineName, StringComparison.OrdinalIgnoreCase);
}
