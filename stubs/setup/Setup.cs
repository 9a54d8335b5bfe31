// Stand-in for the program's Windows setup, which is not rebuilt here. Its version resource names
// the product and the version it offers. Run silently with a target folder, as the update helper
// runs it, it records in that folder what it installed and exits 0; a request it cannot take
// (not silent, no target folder, a record it cannot write) exits with another code.
using System.Reflection;

internal static class Setup
{
    private static int Main(string[] args)
    {
        var folder = args.FirstOrDefault(argument => argument.StartsWith("/DIR=", StringComparison.Ordinal))?.Substring(5);
        if (!args.Contains("/VERYSILENT") || string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return 2;
        var version = Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
        try
        {
            File.WriteAllText(Path.Combine(folder, "setup-record.txt"),
                $"evveZo Worlds {version}\n{string.Join(" ", args)}\n");
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
