/*
 * Parses command-line arguments as flag-value pairs, where each flag consumes the next argument;
 * any unknown or valueless flag throws ArgumentException.
 */
namespace Zenvitor.SystemCheck;

internal sealed record Options(string MySqlHost, int MySqlPort, string OutputPath)
{
    public static Options Parse(IReadOnlyList<string> args)
    {
        string? mysqlHost = null;
        string? outputPath = null;
        // This value is kept when --mysql-port is absent.
        var mysqlPort = 3306;

        for (var index = 0; index < args.Count; index++)
        {
            switch (args[index])
            {
                // A flag without a following value fails its guard and throws in the default case.
                case "--mysql-host" when index + 1 < args.Count:
                    mysqlHost = args[++index];
                    break;
                case "--mysql-port" when index + 1 < args.Count:
                    // Non-numeric or out-of-range values such as 0 or 70000 throw; a repeated flag
                    // overwrites the earlier one, so the last wins.
                    if (!int.TryParse(args[++index], out mysqlPort) || mysqlPort is < 1 or > 65535)
                        throw new ArgumentException("--mysql-port deve conter uma porta entre 1 e 65535.");
                    break;
                case "--output" when index + 1 < args.Count:
                    outputPath = args[++index];
                    break;
                default:
                    throw new ArgumentException($"Argumento desconhecido ou incompleto: {args[index]}");
            }
        }

        return new Options(mysqlHost, mysqlPort, outputPath);
    }
}
