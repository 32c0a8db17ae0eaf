/*
 * An options type with no members, used by commands that bind no options, such as disable-crl.
 */
using System.CommandLine;

namespace PSUCLI;

public class EmptyOptions : ICommandOptions
{
}
