namespace System.CommandLine
{
    /// <summary>
    /// Marks a class whose properties are bound from a command's parsed options.
    /// </summary>
    public interface ICommandOptions
    {
    }
}
