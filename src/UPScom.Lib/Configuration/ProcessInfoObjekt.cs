/*
 * Names a program to launch, its arguments and its working directory, any of which may be null.
 */
namespace UPScom.Lib.Configuration
{
    public class ProcessInfoObjekt
    {
        public string? ProgramName { get; set; }
        public string? Arguments { get; set; }
        public string? WorkingDirectory { get; set; }
    }
}
