namespace Norbenor.Transfer
{
    /// <summary>Where the library finds the transfer client</summary>
    public static class Environment
    {
        /// <summary>Path of the transfer client; by default ascp, found on the PATH</summary>
        public static string NorbenorScpPath { get; set; } = "ascp";

        /// <summary>Gets the path of the transfer client</summary>
        public static string getFaspScpPath()
        {
            return NorbenorScpPath;
        }
    }
}
