namespace Ixsavik.Shared;

/// <summary>
/// Delegate for <see cref="Helper.DirectoryFound"/>.
/// </summary>
/// <param name="sender"></param>
/// <param name="directory">Directory</param>
public delegate void DirectoryFoundEventHandler(object sender, string directory);

/// <summary>
/// Delegate for <see cref="Helper.FileFound"/>.
/// </summary>
/// <param name="sender"></param>
/// <param name="fileName">Full name of the found file</param>
public delegate void FileFoundEventHandler(object sender, string fileName);

/// <summary>
/// Delegate for <see cref="Helper.Ready"/>.
/// </summary>
/// <param name="sender"></param>
public delegate void ReadyEventHandler(object sender);
