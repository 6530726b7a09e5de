namespace DraveVio
{
    /// <summary>
    /// This class provides contstants for dump formats ids which can be created by the backup agent.
    /// </summary>
    public class Msc
    {
        /// <summary>
        /// PSA backup dump format
        /// </summary>
        public const string psabackupDumpFormatId = @"{944A0D9D-3A02-41d3-8DE8-15F9839A4CD7}";

        /// <summary>
        /// Dump filename in archive
        /// </summary>
        public const string psabackupDumpFilename = "psaDump.zip";
    }
}
