// Checks silently for a newer version of a program, as a program does with
// UpdateCheck.FindNewerVersionAsync: example <website base address> <application title> <current version>.
using Ixsavik.Shared;

if (args.Length != 3)
{
    Console.Error.WriteLine($"Usage: example <website base address> <application title> <current version ({UpdateCheck.VersionFormat})>");
    return 1;
}

AppWebsite.BaseAddress = args[0];
string? newerVersion = await UpdateCheck.FindNewerVersionAsync(args[1], args[2]);
Console.WriteLine(newerVersion is null
    ? $"There is no newer version of {args[1]} than {args[2]}."
    : $"A newer version of {args[1]} is available: {newerVersion}");
return 0;
