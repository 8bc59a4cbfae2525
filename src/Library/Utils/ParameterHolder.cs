namespace Library.Utils
{
    /// <summary>
    /// The command-line arguments the program was started with.
    /// </summary>
    public static class ParameterHolder
    {
        public static string[] Parameters { get; set; }
    }
}
